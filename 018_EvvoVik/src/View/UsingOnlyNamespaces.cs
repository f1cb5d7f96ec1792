// Namespaces the account views name only in using directives (ViewContainer); no type from them is
// used.
namespace EvvoVik.EvritraID.EvritraID { }
