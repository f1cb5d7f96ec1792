namespace EvvoVik
{
    /// <summary>
    /// Keys of the result dictionaries the ID service calls return, and the application id the
    /// SSO library is created with.
    /// </summary>
    public static class Constants
    {
        public const string appID = "MigrationAssistant";

        public const string RETURN_RESULT = "result";
        public const string RETURN_UST = "ust";

        // Query keys of the social sign-in's callback address (EvritraIDSocialSSO): the service
        // marker, the token, the user id and the user name.
        public const string CALLBACK_ITEAM_S3O_SRVC = "s3o_srvc";
        public const string CALLBACK_ITEAM_WUST = "wust";
        public const string CALLBACK_ITEAM_LIDID = "lidid";
        public const string CALLBACK_ITEAM_LIDUNAM = "lidunam";

        public const string PROFILE_FIRST_NAME = "firstname";
        public const string PROFILE_LAST_NAME = "lastname";
        public const string PROFILE_LANGUAGE = "language";
        public const string PROFILE_LOCATION = "location";
        public const string PROFILE_POSTCODE = "postcode";
        public const string PROFILE_ADDRESS_ID = "addressid";
    }
}
