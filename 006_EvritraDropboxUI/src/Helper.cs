/*
 * Holds static checks for sign-in input and parsers that split a sentence with bracketed link
 * markers into an ordered list of text pieces. The checks share no state and each looks at one
 * string: email syntax through MailAddress, password length, and whether punctuation, ASCII digits
 * or ASCII letters are present. The parsers find the last marker of the form [text]{Name_Click},
 * cut the string around it and return ControlTextPair items in reading order. Plain pieces carry
 * an empty LinkType. An empty list comes back when the input is null or empty, or when a marker or
 * its '[' is missing.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Evritra.DropboxUI
{
    internal class Helper
    {
        /// <summary>
        /// MailAddress parsing decides validity, not a custom pattern. Null or empty is answered
        /// before construction. Only FormatException is turned into false, so any other exception
        /// from the constructor reaches the caller.
        /// </summary>
        public static bool IsEmail(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            else
            {
                try
                {
                    new System.Net.Mail.MailAddress(value);
                    return true;
                }
                catch (System.FormatException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Only length is checked. Six or more UTF-16 characters passes with result 0; null or
        /// anything shorter fails with result 1. For example, "abc12" (5) gives false and 1, and
        /// "abc123" gives true and 0, so result always mirrors the return value.
        /// </summary>
        public static bool CheckPwdFormat(string strPwd, out int result)
        {
            if (strPwd != null && strPwd.Length >= 6)
            {
                result = 0;
                return true;
            }
            else
            {
                result = 1;
                return false;
            }
        }

        /// <summary>
        /// Stops at the first character of value found in the set below and returns true; null or
        /// empty input gives false.
        /// </summary>
        public static bool IsExistsSpecifyChar(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            else
            {
                // The set is searched with IndexOf as a plain list of characters, not as a regex,
                // so the square brackets and the backslash are members too. Letters, digits and
                // spaces are not, so "pass word" gives false while "pass[word" gives true.
                string strCheckChar = "[~`!@#$%^&*()_-+={}[\\|:;\"']\\<>,.?/]";
                foreach(char item in value)
                {
                   if(strCheckChar.IndexOf(item) >= 0)
                   {
                       return true;
                   }
                }
                return false;
            }
        }

        /// <summary>
        /// The class [0-9] matches only ASCII digits, so digits from other scripts do not count.
        /// There is no null or empty guard here, unlike IsExistsSpecifyChar, so value must not be
        /// null.
        /// </summary>
        public static bool IsExistsNum(string value)
        {
            string strCheckChar = "[0-9]";
            MatchCollection matchesDigits = Regex.Matches(value, strCheckChar);
            return matchesDigits != null && matchesDigits.Count > 0;
        }

        /// <summary>
        /// Only ASCII letters count, so "123é" gives false. Like IsExistsNum, it expects a non-null
        /// value.
        /// </summary>
        public static bool IsExistsChar(string value)
        {
            string strCheckChar = "[A-Za-z]";
            MatchCollection matchesDigits = Regex.Matches(value, strCheckChar);
            return matchesDigits != null && matchesDigits.Count > 0;
        }

        /// <summary>
        /// Splits resource around its last link marker into leading text, the link and trailing
        /// text. The link must end in ]{SignUp_Click} on the sign-in page and ]{SignIn_Click}
        /// otherwise. Example on the sign-in page: in "No account? [Sign up]{SignUp_Click} now" the
        /// marker starts at 20 and its '[' is at 12. That gives "No account? ", then a SignUp link
        /// with Substring(13, 7) = "Sign up", then " now".
        /// </summary>
        public static List<ControlTextPair> ParseSignInSignUpLink(string resource, bool isSignInPage)
        {
            List<ControlTextPair> controlTextList = new List<ControlTextPair>();
            string lastChars = string.Empty;
            string pairLinkType = string.Empty;
            if (isSignInPage)
            {
                lastChars = "]{SignUp_Click}";
                pairLinkType = "SignUp";
            }
            else
            {
                lastChars = "]{SignIn_Click}";
                pairLinkType = "SignIn";
            }

            if (!string.IsNullOrEmpty(resource))
            {
                // Only the last marker becomes the link. Earlier markers of either kind are
                // stripped from the leading text below.
                int indexNumber = resource.LastIndexOf(lastChars);
                if(indexNumber >= 0)
                {
                    // Searching backward from the marker's ']' finds the nearest '[' that opens
                    // the link text. Without one, the list stays empty.
                    int number = resource.LastIndexOf("[", indexNumber);
                    if (number >= 0)
                    {
                        // When '[' is the first character there is no leading piece. Otherwise the
                        // prefix is added even if removing '[' and both markers leaves it empty.
                        if (number > 0)
                        {
                            ControlTextPair controlText = new ControlTextPair();
                            controlText.LinkType = string.Empty;
                            string str = resource.Substring(0, number);
                            str = str.Replace("[", "");
                            str = str.Replace("]{SignUp_Click}", "");
                            controlText.Text = str.Replace("]{SignIn_Click}", "");
                            controlTextList.Add(controlText);
                        }
                        if (number < indexNumber)
                        {
                            ControlTextPair controlText = new ControlTextPair();
                            controlText.LinkType = pairLinkType;
                            // The length indexNumber - number - 1 leaves out both the '[' and the
                            // ']' that starts the marker. So "[]{SignUp_Click}" yields a link
                            // whose Text is empty.
                            controlText.Text = resource.Substring(number + 1, indexNumber - number - 1);
                            controlTextList.Add(controlText);
                        }
                        else
                        {
                            controlTextList.Clear();
                            return controlTextList;
                        }
                        if (indexNumber < resource.Length - 1)
                        {
                            ControlTextPair controlText = new ControlTextPair();
                            controlText.LinkType = string.Empty;
                            // The substring starts at the marker itself, so the Replace calls
                            // below remove it and leave only what follows. Any '[' after it is
                            // dropped, and a remainder that ends up empty is not added.
                            string str = resource.Substring(indexNumber, resource.Length - indexNumber);
                            str = str.Replace("[", "");
                            str = str.Replace("]{SignUp_Click}", "");
                            controlText.Text = str.Replace("]{SignIn_Click}", "");
                            if(!string.IsNullOrEmpty(controlText.Text))
                            {
                                controlTextList.Add(controlText);
                            }
                        }
                    }
                }
            }

            return controlTextList;
        }


        /// <summary>
        /// Makes the same three-way split as ParseSignInSignUpLink, but around
        /// ]{EvritraOfferTerms_Click}, and the link gets LinkType EvritraOfferTerms. Only '[' and
        /// this one marker are stripped from the plain pieces, so a SignUp or SignIn marker
        /// elsewhere stays in the text as written.
        /// </summary>
        public static List<ControlTextPair> ParseSignInPageTermsLink(string resource)
        {
            List<ControlTextPair> controlTextList = new List<ControlTextPair>();

            string lastChars = "]{EvritraOfferTerms_Click}";
            if (!string.IsNullOrEmpty(resource))
            {
                int indexNumber = resource.LastIndexOf(lastChars);
                if (indexNumber >= 0)
                {
                    int number = resource.LastIndexOf("[", indexNumber);
                    if (number >= 0)
                    {
                        if (number > 0)
                        {
                            ControlTextPair controlText = new ControlTextPair();
                            controlText.LinkType = string.Empty;
                            string str = resource.Substring(0, number);
                            str = str.Replace("[", "");
                            controlText.Text = str.Replace(lastChars, "");
                            controlTextList.Add(controlText);
                        }
                        if (number < indexNumber)
                        {
                            ControlTextPair controlText = new ControlTextPair();
                            controlText.LinkType = "EvritraOfferTerms";
                            controlText.Text = resource.Substring(number + 1, indexNumber - number - 1);
                            controlTextList.Add(controlText);
                        }
                        else
                        {
                            controlTextList.Clear();
                            return controlTextList;
                        }
                        if (indexNumber < resource.Length - 1)
                        {
                            ControlTextPair controlText = new ControlTextPair();
                            controlText.LinkType = string.Empty;
                            // Starting at the marker lets the Replace below remove it, leaving
                            // just the trailing text. An empty remainder is skipped.
                            string str = resource.Substring(indexNumber, resource.Length - indexNumber);
                            str = str.Replace("[", "");
                            controlText.Text = str.Replace(lastChars, "");
                            if (!string.IsNullOrEmpty(controlText.Text))
                            {
                                controlTextList.Add(controlText);
                            }
                        }
                    }
                }
            }

            return controlTextList;
        }

        /// <summary>
        /// Handles a sentence with two links, one ending in ]{DropboxTerms_Click} and one in
        /// ]{EvritraOfferTerms_Click}, in either order. It returns up to five pieces: leading text,
        /// first link, middle text, second link, trailing text. Both markers and an opening '[' for
        /// each are required. Unlike the single-link parsers, a link with empty text empties the
        /// whole list, and empty plain pieces are never added.
        /// </summary>
        public static List<ControlTextPair> ParseSignUpPageTermsLink(string resource)
        {
            List<ControlTextPair> controlTextList = new List<ControlTextPair>();

            if (!string.IsNullOrEmpty(resource))
            {
                int evritraIndex = resource.LastIndexOf("]{EvritraOfferTerms_Click}");
                if (evritraIndex >= 0)
                {
                    int evritraNumber = resource.LastIndexOf("[", evritraIndex);
                    if (evritraNumber >= 0)
                    {
                        int dropBoxIndex = resource.LastIndexOf("]{DropboxTerms_Click}");
                        if (dropBoxIndex >= 0)
                        {
                            int dropBoxNumber = resource.LastIndexOf("[", dropBoxIndex);
                            // Equal '[' positions would mean one bracket opens both links. For
                            // example, "[a]{DropboxTerms_Click}b]{EvritraOfferTerms_Click}" finds
                            // '[' at 0 for both, so the result is empty.
                            if (dropBoxNumber >= 0 && dropBoxNumber != evritraNumber)
                            {
                                // This branch covers the Dropbox link appearing first in the text.
                                if (evritraNumber > dropBoxNumber)
                                {
                                    // The Dropbox marker must start before the Evritra '[' so the
                                    // two links do not overlap; otherwise nothing is added and the
                                    // list comes back empty.
                                    if (dropBoxIndex < evritraNumber)
                                    {
                                        // Leading text is added only when something remains after
                                        // '[' and both markers are stripped.
                                        if (dropBoxNumber > 0)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = string.Empty;
                                            string str = resource.Substring(0, dropBoxNumber);
                                            str = str.Replace("[", "");
                                            str = str.Replace("]{EvritraOfferTerms_Click}", "");
                                            controlText.Text = str.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                        }
                                        if (dropBoxNumber < dropBoxIndex)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = "DropboxTerms";
                                            controlText.Text = resource.Substring(dropBoxNumber + 1, dropBoxIndex - dropBoxNumber - 1);
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                            else
                                            {
                                                // A link with no visible text ends the parse with an
                                                // empty list rather than a partial one.
                                                controlTextList.Clear();
                                                return controlTextList;
                                            }
                                        }
                                        else
                                        {
                                            controlTextList.Clear();
                                            return controlTextList;
                                        }
                                        if (dropBoxIndex < evritraNumber)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = string.Empty;
                                            string str = resource.Substring(dropBoxIndex, evritraNumber - dropBoxIndex);
                                            controlText.Text = str.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                        }
                                        if (evritraNumber < evritraIndex)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = "EvritraOfferTerms";
                                            controlText.Text = resource.Substring(evritraNumber + 1, evritraIndex - evritraNumber - 1);
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                            else
                                            {
                                                controlTextList.Clear();
                                                return controlTextList;
                                            }
                                        }
                                        else
                                        {
                                            controlTextList.Clear();
                                            return controlTextList;
                                        }
                                        if (evritraIndex < resource.Length - 1)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = string.Empty;
                                            // Trailing text starts at the Evritra marker so the
                                            // Replace calls drop it along with any '['.
                                            string str = resource.Substring(evritraIndex, resource.Length - evritraIndex);
                                            str = str.Replace("[", "");
                                            str = str.Replace("]{EvritraOfferTerms_Click}", "");
                                            controlText.Text = str.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // This is the Evritra-first order, the mirror of the branch
                                    // above with the two links swapped. Here the Evritra marker
                                    // must start before the Dropbox '['.
                                    if (evritraIndex < dropBoxNumber)
                                    {
                                        if (evritraNumber > 0)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = string.Empty;
                                            string str = resource.Substring(0, evritraNumber);
                                            str = str.Replace("[", "");
                                            str = str.Replace("]{EvritraOfferTerms_Click}", "");
                                            controlText.Text = str.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                        }
                                        if (evritraNumber < evritraIndex)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = "EvritraOfferTerms";
                                            controlText.Text = resource.Substring(evritraNumber + 1, evritraIndex - evritraNumber - 1);
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                            else
                                            {
                                                controlTextList.Clear();
                                                return controlTextList;
                                            }
                                        }
                                        else
                                        {
                                            controlTextList.Clear();
                                            return controlTextList;
                                        }
                                        if (evritraIndex < dropBoxNumber)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = string.Empty;
                                            // The middle piece spans from the Evritra marker to
                                            // the Dropbox '[', and only the Evritra marker is
                                            // removed from it.
                                            string str = resource.Substring(evritraIndex, dropBoxNumber - evritraIndex);
                                            controlText.Text = str.Replace("]{EvritraOfferTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                        }
                                        if (dropBoxNumber < dropBoxIndex)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = "DropboxTerms";
                                            controlText.Text = resource.Substring(dropBoxNumber + 1, dropBoxIndex - dropBoxNumber - 1);
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                            else
                                            {
                                                controlTextList.Clear();
                                                return controlTextList;
                                            }
                                        }
                                        else
                                        {
                                            controlTextList.Clear();
                                            return controlTextList;
                                        }
                                        if (dropBoxIndex < resource.Length - 1)
                                        {
                                            ControlTextPair controlText = new ControlTextPair();
                                            controlText.LinkType = string.Empty;
                                            // Trailing text starts at the Dropbox marker, which
                                            // the Replace calls strip along with '[' and the other
                                            // marker.
                                            string str = resource.Substring(dropBoxIndex, resource.Length - dropBoxIndex);
                                            str = str.Replace("[", "");
                                            str = str.Replace("]{EvritraOfferTerms_Click}", "");
                                            controlText.Text = str.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(controlText.Text))
                                            {
                                                controlTextList.Add(controlText);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return controlTextList;
        }

        /// <summary>
        /// One parsed piece of text. LinkType is empty for plain text and otherwise holds the
        /// marker name without brackets or _Click: SignUp, SignIn, EvritraOfferTerms or
        /// DropboxTerms. Text is what remains to display once the marker is removed.
        /// </summary>
        public struct ControlTextPair
        {
            public string LinkType;
            public string Text;
        }
    }
}
