using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DayStartShift
{
    public static class DayStartShiftExtensions
    {
        /// <summary>The hours after midnight at which a day starts: the "dayStartShift" setting.</summary>
        public static int GetDayStartShift(this IGlobalAppSettingsSnapshot settings)
        {
            return settings.Get<int>("dayStartShift");
        }
    }
}
