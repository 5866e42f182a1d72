// Stand-in for the TaskEx class of the async targeting pack for .NET 4.0, which is not served
// here. On .NET 4.5 and later Task.Run and Task.Delay do the same work, so each member hands on.
namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        public static Task Delay(int millisecondsDelay)
        {
            return Task.Delay(millisecondsDelay);
        }
    }
}
