using BepInEx.Configuration;

namespace TeleportEverything
{
    /// <summary>
    /// A setting read through its config entry on every use, so a changed value applies at once.
    /// </summary>
    public class SyncedValue<T>
    {
        private readonly ConfigEntry<T> entry;

        public SyncedValue(ConfigEntry<T> entry)
        {
            this.entry = entry;
        }

        public T Value => entry.Value;
    }

    public class SyncedString : SyncedValue<string>
    {
        public SyncedString(ConfigEntry<string> entry) : base(entry)
        {
        }
    }
}
