// Namespaces the built files name only in using directives (EvritraIdMgr, 020's SSOHelp); no
// type from them is used.
namespace WebSearch { }
namespace Evritra.IDSAuth.Model { }
namespace Evritra.IDSCore.Controls.Popup { }
namespace DataMigration.Resources.Language { }
