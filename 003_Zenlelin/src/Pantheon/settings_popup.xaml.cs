/*
 * Hosts a given control inside a popup anchored to a target control and records the latest opened
 * and closed instances in static fields. When a popup with the same content type closed under 100
 * ms ago, the constructor returns before any setup, leaving an empty control that is not marked
 * active.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Pantheon
{
    public partial class Settings_Popup : UserControl
    {
        public static Settings_Popup activePopup = null;

        public static Settings_Popup closedPopup = null;
        public static DateTime closedPopupTime = DateTime.Now;

        private Control content;

        public Settings_Popup(Control target, Control content)
        {
            if (DateTime.Now.Subtract(closedPopupTime).TotalMilliseconds < 100 && closedPopup != null && closedPopup.content.GetType() == content.GetType()) 
                return;

            activePopup = this;

            this.content = content;

            InitializeComponent();

            popupControl.PlacementTarget = target;

            popupContainer.Children.Add(content);
        }

        public void Close()
        {
            popupControl.IsOpen = false;
        }

        private void popupControl_Closed(object sender, EventArgs e)
        {
            // Close time and instance feed the constructor's 100 ms reopen check.
            closedPopup = this;
            closedPopupTime = DateTime.Now;
        }
    }
}
