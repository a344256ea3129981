using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NinjaManagerApp
{
    /// <summary>
    /// The <see cref="SelectableEntry"/> is used to store a value that has a name and notifies about changes.
    /// </summary>
    public class SelectableEntry : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Represents the display name for this entry.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Represents the selection index for this entry.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Represents the selection state for this entry.
        /// </summary>
        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                // Only a real transition runs a hook, so setting the current value again leaves
                // Order and the other entries untouched.
                if (_IsEnabled && !value)
                    OnDisableChange();
                else if (!_IsEnabled & value)
                    OnEnableChange();

                // Stored after the hook so the hooks still see the previous state.
                _IsEnabled = value;
            }
        }

        /// <summary>
        /// Represents the list this entry belongs to.
        /// </summary>
        internal List<SelectableEntry> ParentList { get; set; }

        #endregion


        #region EventHandler

        /// <summary>
        /// Is called when a relevant property value of <see cref="SelectableEntry"/> has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        #endregion

        #region Fields

        private bool _IsEnabled;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="SelectableEntry"/>.
        /// </summary>
        public SelectableEntry()
        {
            // -1 marks an entry that holds no position; enabled entries get 1 and up.
            Order = -1;
        }

        /// <summary>
        /// Creates a new <see cref="SelectableEntry"/>.
        /// </summary>
        /// <param name="name">Display name for entry.</param>
        /// <param name="parentList">List this entry belongs to.</param>
        public SelectableEntry(string name, List<SelectableEntry> parentList)
        {
            Name = name;
            ParentList = parentList;
            Order = -1;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Calls the event <see cref="PropertyChanged"/> and notifies subscribers about the changed property.
        /// </summary>
        /// <param name="propertyName"></param>
        public void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Closes the gap left by this entry. For example, with orders 1, 2, 3, disabling 2 makes 3
        /// become 2. Disabled entries at -1 are never above a positive order, so they never shift.
        /// </summary>
        private void OnDisableChange()
        {
            if (ParentList == null)
                return;

            foreach (var entry in ParentList)
            {
                if (entry.Order > Order)
                {
                    entry.Order -= 1;
                    entry.OnPropertyChanged(nameof(Order));
                }
            }

            // Reset only after the loop, because the loop compares against this entry's old
            // position.
            Order = -1;
            OnPropertyChanged(nameof(Order));
        }

        private void OnEnableChange()
        {
            if (ParentList == null)
                return;

            // ParentList must hold at least one entry, because Max throws on an empty sequence.
            var currentMax = ParentList.Max(x => x.Order);
            // Floors at 1, so the first enabled entry gets 1 when all others are -1. Orders 1, 2,
            // -1 give 3.
            Order = Math.Max(1, currentMax + 1);
            OnPropertyChanged(nameof(Order));
        }

        #endregion
    }
}
