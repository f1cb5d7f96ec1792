/*
 * The new PC's custom choice of what to take from the old PC, between the scan page and the
 * transfer progress page. The service (Page_NewPCFileChoose) is told the page is shown and to scan
 * (Data_StartScan); it sends the top-level items (Server_ResponseRemoteSystemFileRoot, a JSON
 * array) and answers Data_DataFilesList {ID,Category} with {ID, Data_Children: the children's
 * JSON} (ChooseFileList), takes every tick as Data_SelectFile {ID,Category,Checked} and the
 * settings choice as Data_NewPC_SettingsChanged. Migrate asks for a space check
 * (Data_NewPC_RequestCheckSpace); on "yes" the transfer page follows.
 */
using DataMigration.Model;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCFileChoosePage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCFileChoosePage : PageBase
    {
        /// <summary>The top-level items as the service sent them; children are filled in on expand.</summary>
        private readonly ObservableCollection<FileList_Item> roots = new ObservableCollection<FileList_Item>();

        public NewPCFileChoosePage()
        {
            InitializeComponent();
            // The tree stays bound to this one collection for the page's whole life, and later
            // replies change its contents with Clear and Add rather than replacing the source, so
            // the binding never has to be set again.
            FileTree.ItemsSource = roots;
        }

        public override void ShowPage()
        {
            MetricsData.Instance.Send("Pages.NewPCFileChoosePage", "Pages.MainWindow");
            // The handler is added on every show and removed in HidePage; without that removal, a
            // second visit would add it twice and each reply would be handled twice. It posts each
            // reply to the Dispatcher before touching the tree or the buttons.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "NewPCFileChoose_Show");

            // Clearing drops the tree of an earlier visit, so only the new scan's items show. The
            // settings box is set from the view model, so a choice made on an earlier visit is
            // kept.
            roots.Clear();
            NotEnoughSpaceText.Visibility = Visibility.Collapsed;
            btnMigrate.IsEnabled = true;
            SettingsCheckBox.IsChecked = NewPCFileChooseViewModel.GetInstance().Settings != SettingsType.None;
            // The scan is requested only after the handler is attached, so a quick root reply
            // cannot arrive unhandled.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_StartScan);
            base.ShowPage();
        }

        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "NewPCFileChoose_Hide");
            // After this, replies no longer reach the hidden page.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            base.HidePage();
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCFileChoosePage", "NewPC");
            base.ClosePage();
        }

        private void RequestFileList(FileList_Item item)
        {
            string request = JsonConvert.SerializeObject(new FileList_Item() { ID = item.ID, Category = item.Category });
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_DataFilesList, request);
        }

        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            switch ((TransDataType)type)
            {
                // The root reply is a NamedPipeMessage value cast to TransDataType, so both enums
                // are matched in one switch; any other message type is ignored.
                case (TransDataType)NamedPipeMessage.Server_ResponseRemoteSystemFileRoot:
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnFileList(args?.ToString(), true)));
                    break;
                case TransDataType.ChooseFileList:
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnFileList(args?.ToString(), false)));
                    break;
                case TransDataType.TRANSDATA_CHECK_SPACE_REPLY:
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnCheckSpace(args?.ToString())));
                    break;
            }
        }

        /// <summary>
        /// The top-level items (json: their array) come with no ID; a reply for a known item
        /// (json: {ID, Data_Children}) gives its children.
        /// </summary>
        private void OnFileList(string json, bool isRoots)
        {
            FileList_ItemEx reply;
            List<FileList_Item> children;
            try
            {
                // The raw root array is wrapped in an item whose ID is left empty, so both kinds
                // of reply take the same path and the empty ID later marks the roots. A null json
                // becomes "", which Json.NET deserializes to null, so that reply ends at the null
                // check and its children become an empty list.
                reply = isRoots ? new FileList_ItemEx() { Data_Children = json } : JsonConvert.DeserializeObject<FileList_ItemEx>(json ?? string.Empty);
                children = JsonConvert.DeserializeObject<List<FileList_Item>>(reply?.Data_Children ?? string.Empty) ?? new List<FileList_Item>();
            }
            catch (Exception ex)
            {
                // Malformed JSON leaves the tree as it was.
                Logger.Error("NewPCFileChoosePage: bad file list: {0}", ex.Message);
                return;
            }
            if (reply == null)
                return;

            // Any reply without an ID replaces the whole root list, including a child reply that
            // arrives with ID "".
            if (string.IsNullOrEmpty(reply.ID))
            {
                roots.Clear();
                foreach (FileList_Item child in children)
                    roots.Add(child);
                return;
            }

            // If the ID is no longer in the tree, for example because a new scan cleared it, the
            // reply is dropped.
            FileList_Item target = Find(roots, reply.ID);
            if (target != null)
            {
                target.Children = children;
                // Refresh makes the tree read its items again, so the newly assigned Children list
                // shows under the expanded node.
                FileTree.Items.Refresh();
            }
        }

        /// <summary>
        /// Depth-first, in pre-order, through the children loaded so far. With duplicate IDs the
        /// first one found wins; a null list yields null.
        /// </summary>
        private static FileList_Item Find(IEnumerable<FileList_Item> items, string id)
        {
            if (items == null)
                return null;
            foreach (FileList_Item item in items)
            {
                if (item.ID == id)
                    return item;
                FileList_Item found = Find(item.Children, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void FileTree_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up from nested TreeViewItems, so the node comes from OriginalSource
            // (the node actually expanded) and not from sender.
            FileList_Item item = (e.OriginalSource as TreeViewItem)?.DataContext as FileList_Item;
            // Only folders without loaded children ask the service; a folder whose reply held no
            // children asks again each time it is expanded.
            if (item != null && item.Type == CoreItemType.Folder && (item.Children == null || !item.Children.Any()))
            {
                RequestFileList(item);
            }
        }

        private void ItemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox box = (CheckBox)sender;
            FileList_Item item = box.DataContext as FileList_Item;
            if (item == null)
                return;

            // A null IsChecked counts as unchecked; only this item's ID, Category and state are
            // sent.
            item.Checked = box.IsChecked == true;
            string select = JsonConvert.SerializeObject(new FileList_Item() { ID = item.ID, Category = item.Category, Checked = item.Checked });
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_SelectFile, select);
        }

        private void SettingsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The single box maps to All or None only.
            SettingsType settings = SettingsCheckBox.IsChecked == true ? SettingsType.All : SettingsType.None;
            NewPCFileChooseViewModel.GetInstance().Settings = settings;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_NewPC_SettingsChanged, (int)settings);
        }

        private void btnMigrate_Click(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.NewPCFileChoosePage.MigrationButton", "Pages.NewPCFileChoosePage", "NewPC");
            // The button stays disabled until OnCheckSpace answers, so a second click cannot send
            // another check first.
            btnMigrate.IsEnabled = false;
            NotEnoughSpaceText.Visibility = Visibility.Collapsed;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_NewPC_RequestCheckSpace);
        }

        private void OnCheckSpace(string answer)
        {
            // Any answer but "yes", in any case and including null, shows the not-enough-space
            // text.
            btnMigrate.IsEnabled = true;
            if (string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
            {
                // The flag is set before NextPage because the next page's ShowPage runs inside
                // NextPage, through Navigator.GoToPage.
                PublicData.Instance.CurrentSession.IsCustomizeMigration = true;
                NextPage();
            }
            else
            {
                NotEnoughSpaceText.Visibility = Visibility.Visible;
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            PrePage();
        }
    }
}
