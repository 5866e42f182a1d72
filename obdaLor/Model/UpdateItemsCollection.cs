/*
 * Declares an observable collection type for SyncLog.SyncLogItem entries that adds no behaviour
 * beyond its base class.
 */
using obdaLor.Model.Common;
using obdaLor.Model.DataAccess;
using static obdaLor.Model.DataAccess.SqlCeData.Database.SyncLog;
using static obdaLor.Model.DataAccess.SqlCeData.Database;

namespace obdaLor.Model
{
    public class UpdateItemsCollection : ExObservableCollection<SyncLog.SyncLogItem>
    {
        public UpdateItemsCollection()
        {

        }
    }
}
