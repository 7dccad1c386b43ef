/*
 * Event arguments carrying the name of one setting to subscribers.
 */
using System;
using System.Windows.Forms;

namespace Alrinor.S2.TS.BusinessLogic
{
    public class CompositeSettingEventArgs : EventArgs
    {
        /// <summary>
        /// Public mutable field, not a property.
        /// </summary>
        public string settingName;
        public CompositeSettingEventArgs(string settingName)
        {
            this.settingName = settingName;
        }
    }
}
