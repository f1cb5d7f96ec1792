/*
 * Lists the languages offered for selection, each row pairing a locale identifier with its display
 * name in that language, and derives how many rows there are.
 */
using System.Windows;
using Evritra.IDSAuth.Model;
using Evritra.IDSCore;
using Evritra.IDSCore.Controls.Popup;
using DataMigration.Resources.Language;

namespace DataMigration.EvritraId
{
    public class SSOHelp
    {
        /// <summary>
        /// 支持语言的list<语言标识符，语言文字描述>
        /// </summary>
        public static string[,] LANG_TABLE = new string[,]
        {
            { "en_US", "English" },
            { "da_DK", "Dansk" },
            { "nl_NL", "Nederlands" },
            { "fi_FI", "Suomi" },
            { "fr_FR", "Français" },
            { "de_DE", "Deutsch" },
            { "it_IT", "Italiano" },
            { "ja_JP", "日本語" },
            { "ko_KR", "한국어" },
            { "nb", "Norsk" },
            { "pt_BR", "Português(Brasil)" },
            { "pt_PT", "Português(Portugal)" },
            { "es_ES", "Español" },
            { "sv_SE", "Svenska" },
            { "ru", "Pусский" },
            { "zh_CN", "中文（简体)" },
            { "zh-tw", "中文（繁體)" }
        };

        /// <summary>
        /// Length counts all 34 cells and Rank is 2, so 34 / 2 gives the 17 rows only because each
        /// row holds two columns.
        /// </summary>
        public static int LANG_MAX = LANG_TABLE.Length / LANG_TABLE.Rank;
    }
}
