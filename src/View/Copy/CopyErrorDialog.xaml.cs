/*
 * Shows the files that failed to copy and lets the user dismiss the workflow; it is the final
 * step, so it offers OK but no cancel. The list view uses custom automation peers so a screen
 * reader announces each row by its text alone. A help hyperlink opens a link stored in the
 * resources.
 */
using DE.Model.Copy;
using DE.Model.VO;
using DE.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Diagnostics;
using DE.LocalResources;
using DE.View.Utils;

namespace DE.View.Copy
{
    //CopyErrorDialog
    public partial class CopyErrorDialog : UserControl, ICopyDialog
    {
        public event EventHandler UIStatusChanged;

        public CopyErrorDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the previous items wholesale; the list is bound as given, not copied.
        /// </summary>
        public void ShowCopyErrorList(List<CopyErrorVO> CopyErrorList)
        {
            this.CopyErrorListView.ItemsSource = CopyErrorList;
        }

        //ICopyDialog implementation
        public void Next(CopyWorkflow cw)
        {
            cw.CloseCopyWorkflow();
        }

        /// <summary>
        /// Left empty because CanCancel returns false for this step.
        /// </summary>
        public void Cancel(CopyWorkflow cw)
        {
        }

        public bool CanNext()
        {
            return true;
        }

        public bool CanCancel()
        {
            return false;
        }

        public string NextButtonText()
        {
            return DE.Properties.Resources.STR_OK;
        }

        public string AutomationText()
        {
            return CopyRes.STR_COPY_ERROR;
        }

        //Handle the HelpLink
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            Uri HelpLinkUri = new Uri(Properties.Resources.STR_HELP_LINK);
            if (HelpLinkUri != null) {
                try {
                    Process.Start(HelpLinkUri.ToString());
                }
                catch (System.Exception ex) {
                    Console.WriteLine(ex.Message);
                }
            }
            // Marked handled in every case so the hyperlink does not try to navigate on its own.
            e.Handled = true;
        }
    }

    //Customize the ListView to provide its own Automation Peer
    class CopyErrorListView : ListView {
        /// <summary>
        /// Returning the custom peer here is what makes screen readers use the trimmed item names
        /// below.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer() {
            return new CopyErrorListAutomationPeer(this);
        }
    }

    //Customize the Automation Hierarchy of ListView for Screen Reader
    class CopyErrorListAutomationPeer : ListViewAutomationPeer {
        //Constructor
        public CopyErrorListAutomationPeer(ListView owner)
            : base(owner) {

        }
        /// <summary>
        /// Every row gets the custom item peer instead of the default ListView item peer.
        /// </summary>
        protected override ItemAutomationPeer CreateItemAutomationPeer(Object item) {
            return new CopyErrorListItemAutomationPeer(item, this);
        }
    }

    class CopyErrorListItemAutomationPeer : ListBoxItemAutomationPeer {
        /// <summary>
        /// Kept from the constructor argument; the peer's own methods never read it.
        /// </summary>
        SelectorAutomationPeer listviewAP;

        public CopyErrorListItemAutomationPeer(Object item, SelectorAutomationPeer selectorAutomationPeer)
            : base(item, selectorAutomationPeer) {
            listviewAP = selectorAutomationPeer;
        }

        //Override the GetNameCore method to remove the useless and duplicated Automation information (from Icon)
        protected override string GetNameCore() {
            string ItemName = string.Empty;
            List<AutomationPeer> ItemChildrenList = base.GetChildrenCore();
            if (ItemChildrenList != null && ItemChildrenList.Count > 1 && ItemChildrenList[1] != null) {
                TextBlockAutomationPeer tbAP = ItemChildrenList[1] as TextBlockAutomationPeer;
                if (tbAP != null && tbAP.Owner != null) {
                    TextBlock itemTextBlock = ViewUtils.FindVisualChild<TextBlock>(tbAP.Owner);
                    if (itemTextBlock != null) {
                        ItemName = itemTextBlock.Text;
                    }
                }
            }
            return ItemName;
        }
    }
}
