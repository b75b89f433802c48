namespace Oblatix.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        private readonly DynamicSettings _settings;

        public GlobalAppSettings(DynamicSettings settings)
        {
            _settings = settings;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            return new Snapshot(_settings);
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly DynamicSettings _settings;

            public Snapshot(DynamicSettings settings)
            {
                _settings = settings;
            }

            public T Get<T>(string key)
            {
                return _settings.Get<T>(key);
            }

            public object Get(string key)
            {
                return _settings.Get(key);
            }
        }
    }
}
