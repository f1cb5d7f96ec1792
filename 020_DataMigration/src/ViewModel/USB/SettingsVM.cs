using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataMigration.ViewModel.USB
{
    /// <summary>One system setting that can be backed up to USB.</summary>
    public class SettingsItem : ObservableObject
    {
        private bool _isChecked = true;

        public SettingsType Type { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { Set(() => IsChecked, ref _isChecked, value); }
        }
    }

    /// <summary>
    /// The system settings of a USB backup, one check box per SettingsType flag, all checked at
    /// first. GetSettings gives the checked flags combined (sent as SetUnifiedSettings);
    /// IsAllChecked is true, false, or null for a mix, and setting true or false applies to all.
    /// </summary>
    public class SettingsVM : ViewModelBase
    {
        public SettingsVM()
        {
            Items = Enum.GetValues(typeof(SettingsType)).Cast<SettingsType>()
                .Where(t => t != SettingsType.None && t != SettingsType.All && ((int)t & ((int)t - 1)) == 0)
                .Distinct()
                .Select(t => new SettingsItem { Type = t })
                .ToList();
            foreach (SettingsItem item in Items)
            {
                item.PropertyChanged += (s, e) => RaisePropertyChanged(() => IsAllChecked);
            }
        }

        public List<SettingsItem> Items { get; private set; }

        public SettingsType GetSettings()
        {
            return Items.Where(i => i.IsChecked).Aggregate(SettingsType.None, (all, i) => all | i.Type);
        }

        public bool? IsAllChecked
        {
            get
            {
                if (Items.All(i => i.IsChecked)) return true;
                if (Items.All(i => !i.IsChecked)) return false;
                return null;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                foreach (SettingsItem item in Items)
                {
                    item.IsChecked = value.Value;
                }
            }
        }
    }
}
