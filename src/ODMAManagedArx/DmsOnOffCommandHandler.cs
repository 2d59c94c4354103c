using System;

namespace ODMAManagedArx
{
    /// <summary>
    /// Switches the DMS integration on and off; one shared instance.
    /// </summary>
    public class DmsOnOffCommandHandler : IDmsOnOffProvider
    {
        private bool _dmsEnabled = true;

        public static DmsOnOffCommandHandler Instance { get; } = new DmsOnOffCommandHandler();

        public event EventHandler DmsStateChanged;

        public bool DmsEnabled
        {
            get { return _dmsEnabled; }
            set
            {
                if (_dmsEnabled == value)
                    return;
                _dmsEnabled = value;
                DmsStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanChangeState => true;

        public bool GlobalDmsEnabled => _dmsEnabled;

        public bool TemporaryDisabled => false;
    }
}
