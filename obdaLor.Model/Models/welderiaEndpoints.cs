/*
 * Names a collection of welderiaEndpoint items; its only member is an empty constructor.
 */
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System.Windows;



namespace obdaLor.Models
{
    public class welderiaEndpoints : ExObservableCollection<welderiaEndpoint>
    {

        public welderiaEndpoints()
        {
        }
    }
}
