using System;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// Settings container: keeps the protected entropy that PHomeEncryption creates
    /// and raises Changed when it is stored, so that the caller can keep it.
    /// </summary>
    public static class Settings
    {
        private static byte[] data01;

        public static event ChangedEventHandler Changed;

        /// <summary>
        /// The protected entropy. A copy is kept, since the caller clears the array it hands over.
        /// </summary>
        public static byte[] DATA01
        {
            get { return data01; }
            set
            {
                data01 = value == null ? null : (byte[])value.Clone();
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }
    }
}
