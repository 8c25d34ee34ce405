using System;

namespace AccessLogic.AccessCore
{
    public static class CommonMethods
    {
        /// <summary>
        /// Lanvotix terminals report a person as facility code * 100000 + person number; the
        /// database keeps the person number: 3012345 → 12345. Numbers below 100000 (and -1, no
        /// user) stay as they are.
        /// </summary>
        public static int ConvertDeviceToLanvotixNumber(int deviceNumber)
        {
            return deviceNumber % 100000;
        }

        /// <summary>
        /// INEM staff numbers carry a region prefix before the five digits of the person; the
        /// terminals hold those five digits: 7012345 → 12345.
        /// </summary>
        public static int ConvertInemToDeviceNumber(int number)
        {
            return number % 100000;
        }
    }
}
