using System;

namespace JALNELIO.Devices
{
    public static class MyConvert
    {
        /// <summary>
        /// The value as an int; null or an empty text gives 0.
        /// </summary>
        public static int CInt(object value)
        {
            if (value == null || value.ToString() == "") return 0;
            return Convert.ToInt32(value);
        }
    }
}
