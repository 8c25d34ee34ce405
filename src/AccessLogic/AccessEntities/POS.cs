using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class POS
    {
        public void SyncUsers()
        {
            throw new NotImplementedException();
        }
    }
}
