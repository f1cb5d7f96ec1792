/*
 * Static checks on user-typed strings, plus parsers that split a resource string into plain-text
 * and link segments for display. Each check tests one property: whether MailAddress accepts the
 * text, whether a password has at least six characters, and whether a string holds a symbol, an
 * ASCII digit or an ASCII letter. The three parsers share one layout, where a link is written as
 * "[text]" followed at once by a "{Name_Click}" marker. Each parser finds the last occurrence of
 * its marker, walks back to the nearest "[", and returns ControlTextPair items in reading order. A
 * missing marker or bracket gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Evritra.DropboxUI
{
    /// <summary>
    /// Holds only static members and keeps no state, so the methods can be called in any order.
    /// </summary>
    public class TextVerifyHelper
    {
        /// <summary>
        /// Returns true only when the MailAddress constructor accepts the whole string. A
        /// FormatException becomes false, and the constructed object is thrown away.
        /// </summary>
        public static bool IsEmail(string value)
        {
            // Null and empty are rejected before MailAddress sees them.
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            try
            {
                // MailAddress also accepts a display name followed by an address in angle
                // brackets, so that form passes too.
                new MailAddress(value);
                return true;

            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks only length. Six or more characters passes with result 0, and null or anything
        /// shorter fails with result 1. For example, a 5-character string gives false and 1, and a
        /// 6-character one gives true and 0. The out value mirrors the return value.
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
        /// Returns true as soon as any character of value appears in the symbol set below, and null
        /// or empty gives false. For example, "pass!" stops at '!' and returns true, while "pass1"
        /// returns false.
        /// </summary>
        public static bool IsExistsSpecifyChar(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            // Though named like a pattern, this string is never run as a regex. IndexOf treats it
            // as a plain list of characters, so the square brackets, backslash, quotes and hyphen
            // in it count as special characters too. Letters, digits and spaces are not in it.
            string regularexpression = "[~`!@#$%^&*()_-+={}[\\|:;\"\']\\<>,.?/]";
            foreach (var ch in value)
            {
                if (regularexpression.IndexOf(ch) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when value has at least one ASCII digit 0-9. Other Unicode digits do not match this
        /// class. For example, "abc" gives 0 matches and false, and "a1b" gives 1 match and true.
        /// </summary>
        public static bool IsExistsNum(string value)
        {
            string regularexpression = "[0-9]";
            MatchCollection matches = Regex.Matches(value, regularexpression);
            return (matches != null && matches.Count > 0);
        }

        /// <summary>
        /// Same test as IsExistsNum but for ASCII letters A-Z and a-z. Accented or non-Latin
        /// letters do not count, so a string made only of them returns false.
        /// </summary>
        public static bool IsExistsChar(string value)
        {
            string regularexpression = "[A-Za-z]";
            MatchCollection matches = Regex.Matches(value, regularexpression);
            return (matches != null && matches.Count > 0);
        }

        /// <summary>
        /// One display segment. An empty LinkType marks plain text, and otherwise it names the
        /// link, such as "SignUp" or "EvritraOfferTerms".
        /// </summary>
        public struct ControlTextPair
        {
            public string LinkType;
            public string Text;
        }


        /// <summary>
        /// Splits resource into up to three segments: plain text before the link, the link, and
        /// plain text after it. isSignInPage picks the marker, which is SignUp on the sign-in page
        /// and SignIn otherwise. Example with isSignInPage true: "No account? [Sign
        /// up]{SignUp_Click} now" gives endIndex 20 and beginIndex 12. The segments are "No
        /// account? ", the SignUp link "Sign up", and " now".
        /// </summary>
        public static List<ControlTextPair> ParseSignInSignUpLink(string resource, bool isSignInPage)
        {
            List<ControlTextPair> contorlList = new List<ControlTextPair>();
            string endChar;
            string linktype;
            if (isSignInPage)
            {
                endChar = "]{SignUp_Click}";
                linktype = "SignUp";
            }
            else
            {
                endChar = "]{SignIn_Click}";
                linktype = "SignIn";
            }

            // A null or empty resource, a missing marker, or no "[" before the marker all fall
            // through to the empty list.
            if (!string.IsNullOrEmpty(resource))
            {
                // LastIndexOf picks the last marker, so only the final link is parsed, and any
                // earlier bracketed text ends up in the leading plain segment.
                int endIndex = resource.LastIndexOf(endChar);
                if (endIndex < 0)
                {
                }
                else
                {
                    //查找"["
                    int beginIndex = resource.LastIndexOf("[", endIndex);
                    // The backward search starts at endIndex, which holds the marker's "]", so a
                    // "[" that is found always lies before it. With none found, the list stays
                    // empty.
                    if (beginIndex < 0)
                    {
                    }
                    else
                    {
                        //2.获取【text1】
                        if (beginIndex > 0)
                        {
                            // Leading text is emitted only when "[" is not the first character, so
                            // a resource that starts with "[" has no leading segment.
                            ControlTextPair ctpCommon1 = new ControlTextPair();
                            ctpCommon1.LinkType = string.Empty;
                            string temp1 = resource.Substring(0, beginIndex);
                            // Removing "[" and both markers turns any earlier link markup in the
                            // prefix into plain text. A lone "]" that is not part of a marker is
                            // kept.
                            temp1 = temp1.Replace("[", "");
                            temp1 = temp1.Replace("]{SignUp_Click}", "");
                            ctpCommon1.Text = temp1.Replace("]{SignIn_Click}", "");
                            contorlList.Add(ctpCommon1);
                        }

                        //3.获取带超链接的文字
                        if (beginIndex < endIndex)
                        {
                            ControlTextPair ctpLink = new ControlTextPair();
                            ctpLink.LinkType = linktype;
                            // The length endIndex - beginIndex - 1 takes exactly the characters
                            // between the brackets. For "[]" this is an empty link text, which is
                            // still added here.
                            ctpLink.Text = resource.Substring(beginIndex + 1, endIndex - beginIndex - 1);
                            contorlList.Add(ctpLink);
                        }
                        else
                        {
                            contorlList.Clear();
                            return contorlList;
                        }

                        //4.获取【text2】
                        if (endIndex < resource.Length - 1)
                        {
                            ControlTextPair ctpCommon2 = new ControlTextPair();
                            ctpCommon2.LinkType = string.Empty;
                            // The substring begins at the marker's "]", so the Replace calls below
                            // strip the marker itself and leave only what follows it.
                            string temp2 = resource.Substring(endIndex, (resource.Length - endIndex));
                            temp2 = temp2.Replace("[", "");
                            temp2 = temp2.Replace("]{SignUp_Click}", "");
                            ctpCommon2.Text = temp2.Replace("]{SignIn_Click}", "");
                            // A resource that ends right after the marker leaves an empty string
                            // here. It is not added, so the list ends with the link.
                            if (!string.IsNullOrEmpty(ctpCommon2.Text))
                            {
                                contorlList.Add(ctpCommon2);
                            }
                        }
                    }
                }
            }
            // Returns zero to three segments. Link segments are the ones whose LinkType is not
            // empty.
            return contorlList;
        }

        /// <summary>
        /// Same layout as ParseSignInSignUpLink, but for the single EvritraOfferTerms link on the
        /// sign-in page.
        /// </summary>
        public static List<ControlTextPair> ParseSignInPageTermsLink(string resource)
        {
            List<ControlTextPair> contorlList = new List<ControlTextPair>();
            // Only this marker is searched for and stripped, so a SignUp or SignIn marker in the
            // text would stay inside the plain segments.
            string endChar = "]{EvritraOfferTerms_Click}";
            if (!string.IsNullOrEmpty(resource))
            {
                // As in ParseSignInSignUpLink, the last marker wins and the nearest "[" before it
                // opens the link.
                int endIndex = resource.LastIndexOf(endChar);
                if (endIndex < 0)
                {
                }
                else
                {
                    //查找"["
                    int beginIndex = resource.LastIndexOf("[", endIndex);
                    if (beginIndex < 0)
                    {
                    }
                    else
                    {
                        //2.获取【text1】
                        if (beginIndex > 0)
                        {
                            ControlTextPair ctpCommon1 = new ControlTextPair();
                            ctpCommon1.LinkType = string.Empty;
                            // The plain prefix runs up to the "[", with earlier "[" characters and
                            // earlier copies of this marker dropped.
                            string temp1 = resource.Substring(0, beginIndex);
                            temp1 = temp1.Replace("[", "");
                            ctpCommon1.Text = temp1.Replace(endChar, "");
                            contorlList.Add(ctpCommon1);
                        }

                        //3.获取带超链接的文字
                        if (beginIndex < endIndex)
                        {
                            ControlTextPair ctpLink = new ControlTextPair();
                            ctpLink.LinkType = "EvritraOfferTerms";
                            // Example: "Read the [offer terms]{EvritraOfferTerms_Click}." gives
                            // "Read the ", the link "offer terms", and ".".
                            ctpLink.Text = resource.Substring(beginIndex + 1, endIndex - beginIndex - 1);
                            contorlList.Add(ctpLink);
                        }
                        else
                        {
                            contorlList.Clear();
                            return contorlList;
                        }

                        //4.获取【text2】
                        if (endIndex < resource.Length - 1)
                        {
                            ControlTextPair ctpCommon2 = new ControlTextPair();
                            ctpCommon2.LinkType = string.Empty;
                            // Starting at endIndex keeps the marker in temp2, so the Replace below
                            // removes it together with any later copies.
                            string temp2 = resource.Substring(endIndex, (resource.Length - endIndex));
                            temp2 = temp2.Replace("[", "");
                            ctpCommon2.Text = temp2.Replace(endChar, "");
                            if (!string.IsNullOrEmpty(ctpCommon2.Text))
                            {
                                contorlList.Add(ctpCommon2);
                            }
                        }
                    }
                }
            }
            // Zero to three segments, as in ParseSignInSignUpLink.
            return contorlList;
        }

        /// <summary>
        /// Expects two links, DropboxTerms and EvritraOfferTerms, in either order, with plain text
        /// before, between and after them. The result has up to five segments in reading order.
        /// Overlapping or nested brackets, or an empty link text, give an empty list.
        /// </summary>
        public static List<ControlTextPair> ParseSignUpPageTermsLink(string resource)
        {
            List<ControlTextPair> contorlList = new List<ControlTextPair>();
            if (!string.IsNullOrEmpty(resource))
            {
                // endIndex and beginIndex1 bound the EvritraOfferTerms link, and endIndex2 and
                // beginIndex2 bound the DropboxTerms link. Each pair comes from the last marker
                // and the nearest "[" before it.
                int endIndex = resource.LastIndexOf("]{EvritraOfferTerms_Click}");
                if (endIndex < 0)
                {
                }
                else
                {
                    //查找第一个"["
                    int beginIndex1 = resource.LastIndexOf("[", endIndex);
                    if (beginIndex1 < 0)
                    {
                    }
                    else
                    {
                        // Searched only after the EvritraOfferTerms link is found. If either
                        // marker is missing, the list stays empty.
                        int endIndex2 = resource.LastIndexOf("]{DropboxTerms_Click}");
                        if (endIndex2 < 0)
                        {
                        }
                        else
                        {
                            //查找第二个"["
                            int beginIndex2 = resource.LastIndexOf("[", endIndex2);
                            // Equal opening positions mean no "[" lies between the two links, so
                            // both markers would share one bracket. The list then stays empty.
                            if (beginIndex2 < 0 || beginIndex2 == beginIndex1)
                            {
                            }
                            else
                            {
                                //1.判断"[", "]..."顺序是否正确 
                                if (beginIndex1 > beginIndex2)
                                {
                                    // The DropboxTerms link must close before the
                                    // EvritraOfferTerms link opens. If not, the result stays
                                    // empty.
                                    if (endIndex2 < beginIndex1)
                                    {
                                        //2.获取【text1】
                                        if (beginIndex2 > 0)
                                        {
                                            ControlTextPair ctpCommon1 = new ControlTextPair();
                                            ctpCommon1.LinkType = string.Empty;
                                            // The plain prefix comes before the first link. "["
                                            // and both markers are stripped from it, and an empty
                                            // result is dropped.
                                            string temp1 = resource.Substring(0, beginIndex2);
                                            temp1 = temp1.Replace("[", "");
                                            temp1 = temp1.Replace("]{EvritraOfferTerms_Click}", "");
                                            ctpCommon1.Text = temp1.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(ctpCommon1.Text))
                                            {
                                                contorlList.Add(ctpCommon1);
                                            }
                                        }

                                        //3.获取带超链接的文字1
                                        if (beginIndex2 < endIndex2)
                                        {
                                            ControlTextPair ctpLink1 = new ControlTextPair();
                                            ctpLink1.LinkType = "DropboxTerms";
                                            // An empty link text, as in "[]", aborts the whole
                                            // parse and returns an empty list.
                                            ctpLink1.Text = resource.Substring(beginIndex2 + 1, endIndex2 - beginIndex2 - 1);
                                            if (!string.IsNullOrEmpty(ctpLink1.Text))
                                            {
                                                contorlList.Add(ctpLink1);
                                            }
                                            else
                                            {
                                                contorlList.Clear();
                                                return contorlList;
                                            }
                                        }
                                        else
                                        {
                                            contorlList.Clear();
                                            return contorlList;
                                        }

                                        //4.获取【text2】
                                        if (endIndex2 < beginIndex1)
                                        {
                                            ControlTextPair ctpCommon2 = new ControlTextPair();
                                            ctpCommon2.LinkType = string.Empty;
                                            // The middle text starts at the DropboxTerms "]" and
                                            // stops just before the EvritraOfferTerms "[". Only
                                            // the DropboxTerms marker needs stripping, since the
                                            // other marker lies past beginIndex1. In the example
                                            // this is Substring(17, 26), "]{DropboxTerms_Click}
                                            // and ", which becomes " and ".
                                            string temp2 = resource.Substring(endIndex2, beginIndex1 - endIndex2);
                                            ctpCommon2.Text = temp2.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(ctpCommon2.Text))
                                            {
                                                contorlList.Add(ctpCommon2);
                                            }
                                        }

                                        //5.获取带超链接的文字2
                                        if (beginIndex1 < endIndex)
                                        {
                                            ControlTextPair ctpLink2 = new ControlTextPair();
                                            ctpLink2.LinkType = "EvritraOfferTerms";
                                            // The same empty-text rule applies here: an empty
                                            // EvritraOfferTerms text discards everything collected
                                            // so far.
                                            ctpLink2.Text = resource.Substring(beginIndex1 + 1, endIndex - beginIndex1 - 1);
                                            if (!string.IsNullOrEmpty(ctpLink2.Text))
                                            {
                                                contorlList.Add(ctpLink2);
                                            }
                                            else
                                            {
                                                contorlList.Clear();
                                                return contorlList;
                                            }
                                        }
                                        else
                                        {
                                            contorlList.Clear();
                                            return contorlList;
                                        }

                                        //6.获取【text3】
                                        if (endIndex < resource.Length - 1)
                                        {
                                            ControlTextPair ctpCommon3 = new ControlTextPair();
                                            ctpCommon3.LinkType = string.Empty;
                                            // The trailing text runs from the later marker to the
                                            // end, with both markers and any "[" removed. An empty
                                            // result is dropped.
                                            string temp3 = resource.Substring(endIndex, (resource.Length - endIndex));
                                            temp3 = temp3.Replace("[", "");
                                            temp3 = temp3.Replace("]{EvritraOfferTerms_Click}", "");
                                            ctpCommon3.Text = temp3.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(ctpCommon3.Text))
                                            {
                                                contorlList.Add(ctpCommon3);
                                            }
                                        }
                                    }
                                }
                                else //beginIndex1 < beginIndex2
                                {
                                    // Mirror case: the EvritraOfferTerms link must close before
                                    // the DropboxTerms link opens.
                                    if (endIndex < beginIndex2)
                                    {
                                        //2.获取【text1】
                                        if (beginIndex1 > 0)
                                        {
                                            // This branch mirrors the one above with the roles
                                            // swapped: the EvritraOfferTerms link comes first and
                                            // ends the prefix.
                                            ControlTextPair ctpCommon1 = new ControlTextPair();
                                            ctpCommon1.LinkType = string.Empty;
                                            string temp1 = resource.Substring(0, beginIndex1);
                                            temp1 = temp1.Replace("[", "");
                                            temp1 = temp1.Replace("]{EvritraOfferTerms_Click}", "");
                                            ctpCommon1.Text = temp1.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(ctpCommon1.Text))
                                            {
                                                contorlList.Add(ctpCommon1);
                                            }
                                        }

                                        //3.获取带超链接的文字1
                                        if (beginIndex1 < endIndex)
                                        {
                                            ControlTextPair ctpLink1 = new ControlTextPair();
                                            ctpLink1.LinkType = "EvritraOfferTerms";
                                            ctpLink1.Text = resource.Substring(beginIndex1 + 1, endIndex - beginIndex1 - 1);
                                            if (!string.IsNullOrEmpty(ctpLink1.Text))
                                            {
                                                contorlList.Add(ctpLink1);
                                            }
                                            else
                                            {
                                                contorlList.Clear();
                                                return contorlList;
                                            }
                                        }
                                        else
                                        {
                                            contorlList.Clear();
                                            return contorlList;
                                        }

                                        //4.获取【text2】
                                        if (endIndex < beginIndex2)
                                        {
                                            ControlTextPair ctpCommon2 = new ControlTextPair();
                                            ctpCommon2.LinkType = string.Empty;
                                            // From the first marker up to the second "[". Only the
                                            // EvritraOfferTerms marker is stripped.
                                            string temp2 = resource.Substring(endIndex, beginIndex2 - endIndex);
                                            ctpCommon2.Text = temp2.Replace("]{EvritraOfferTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(ctpCommon2.Text))
                                            {
                                                contorlList.Add(ctpCommon2);
                                            }
                                        }

                                        //5.获取带超链接的文字2
                                        if (beginIndex2 < endIndex2)
                                        {
                                            // Here the second link is DropboxTerms, and an empty
                                            // text again clears the list.
                                            ControlTextPair ctpLink2 = new ControlTextPair();
                                            ctpLink2.LinkType = "DropboxTerms";
                                            ctpLink2.Text = resource.Substring(beginIndex2 + 1, endIndex2 - beginIndex2 - 1);
                                            if (!string.IsNullOrEmpty(ctpLink2.Text))
                                            {
                                                contorlList.Add(ctpLink2);
                                            }
                                            else
                                            {
                                                contorlList.Clear();
                                                return contorlList;
                                            }
                                        }
                                        else
                                        {
                                            contorlList.Clear();
                                            return contorlList;
                                        }

                                        //6.获取【text3】
                                        if (endIndex2 < resource.Length - 1)
                                        {
                                            ControlTextPair ctpCommon3 = new ControlTextPair();
                                            ctpCommon3.LinkType = string.Empty;
                                            // The trailing text now starts at endIndex2, because
                                            // the DropboxTerms marker is the later one in this
                                            // order.
                                            string temp3 = resource.Substring(endIndex2, (resource.Length - endIndex2));
                                            temp3 = temp3.Replace("[", "");
                                            temp3 = temp3.Replace("]{EvritraOfferTerms_Click}", "");
                                            ctpCommon3.Text = temp3.Replace("]{DropboxTerms_Click}", "");
                                            if (!string.IsNullOrEmpty(ctpCommon3.Text))
                                            {
                                                contorlList.Add(ctpCommon3);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returns at most five segments. Empty plain segments are left out, so fewer is
            // normal, and any failed check gives an empty list.
            return contorlList;
        }
    }
}
