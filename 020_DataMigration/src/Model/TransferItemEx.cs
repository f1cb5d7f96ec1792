/*
 * Bindable list-item models: a base class holds an ID, an icon and a checked flag and raises a
 * change notification on each set, and three subclasses add a status, a settings group, or a
 * category plus core item info. Every notification passes the property name as a literal string,
 * so renaming a property means changing its string too.
 */
using GalaSoft.MvvmLight;
using MigrationTool.Transfer.Core;

namespace DataMigration.Model {
    public class TransferItemEx : ObservableObject {
        private string m_ID;
        private string m_Icon;
        private bool m_IsChecked = false;

        public string ID {
            get { return m_ID; }
            // The notification fires on every set, even when the value is unchanged.
            set {
                m_ID = value;
                RaisePropertyChanged("ID");
            }
        }

        public string Icon {
            get { return m_Icon; }
            set {
                m_Icon = value;
                RaisePropertyChanged("Icon");
            }
        }

        public bool IsChecked {
            get { return m_IsChecked; }
            set {
                m_IsChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
    }

    public class SystemSettingsItemEx : TransferItemEx {
        private CoreItemStatus m_Status;
        public CoreItemStatus Status {
            get { return m_Status; }
            // Status raises no PropertyChanged, so a bound view keeps whatever value it read when
            // the binding was evaluated.
            set {
                m_Status = value;
            }
        }
    }

    public class SettingsTransferItemEx : TransferItemEx {
        public SettingsTransferItemEx(SettingsGroupType group) {
            // The ID becomes the enum member's name through ToString and goes through the ID
            // setter, so that notification fires; the group field is assigned directly, so
            // SettingsGroup raises none during construction.
            ID = group.ToString();
            m_SettingGroup = group;
        }

        private SettingsGroupType m_SettingGroup;
        public SettingsGroupType SettingsGroup {
            get { return m_SettingGroup; }
            set {
                m_SettingGroup = value;
                RaisePropertyChanged("SettingsGroup");
            }
        }
    }

    public class RecentFileTransferringItemEx : TransferItemEx {
        private DMigration.NamedPipeProtocol.CoreCategoryType m_Category;
        public DMigration.NamedPipeProtocol.CoreCategoryType Category {
            get { return m_Category; }
            set {
                // Equal values return early, so reassigning the same category raises no
                // notification, unlike the other setters here.
                if (m_Category == value)
                    return;

                m_Category = value;
                RaisePropertyChanged("Category");
            }
        }
        private MigrationTool.Transfer.Core.CoreItemInfo m_CoreItemInfo;
        public MigrationTool.Transfer.Core.CoreItemInfo TransferringItem {
            get { return m_CoreItemInfo; }
            set {
                m_CoreItemInfo = value;
                RaisePropertyChanged("TransferringItem");
            }
        }
    }

}
