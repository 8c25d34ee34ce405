using System;

namespace AccessLogic.AccessCore
{
    public static class CommonMethods
    {
        public static int ConvertDeviceToLanvotixNumber(int deviceNumber)
        {
            throw new NotImplementedException();
        }

        public static int ConvertInemToDeviceNumber(int number)
        {
            throw new NotImplementedException();
        }
    }
}
