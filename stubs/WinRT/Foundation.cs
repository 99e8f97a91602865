// Stand-in for Windows' WinRT PDF/imaging API: Windows.Foundation's asynchronous operations and
// geometry, Windows.UI.Color, and the AsTask() extensions. An operation is a task that Cancel
// cancels.
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>
    /// Only Cancel and Close are declared here; the Windows interface also has Id, Status and
    /// ErrorCode.
    /// </summary>
    public interface IAsyncInfo
    {
        void Cancel();
        void Close();
    }

    public interface IAsyncAction : IAsyncInfo { }

    /// <summary>
    /// There is no GetResults or Completed here, unlike Windows; a result is reached only through
    /// AsTask.
    /// </summary>
    public interface IAsyncOperation<TResult> : IAsyncInfo { }

    /// <summary>
    /// Runs its work on the thread pool; Cancel signals the work's token, and an operation
    /// cancelled before its work returns ends cancelled.
    /// </summary>
    internal class Operation : IAsyncAction
    {
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        internal Task Running;

        public void Cancel() { Cancellation.Cancel(); }
        public void Close() { Cancellation.Dispose(); }

        internal static IAsyncAction Run(System.Action<CancellationToken> work)
        {
            var operation = new Operation();
            operation.Running = Task.Run(() =>
            {
                work(operation.Cancellation.Token);
                operation.Cancellation.Token.ThrowIfCancellationRequested();
            }, operation.Cancellation.Token);
            return operation;
        }
    }

    internal sealed class Operation<TResult> : Operation, IAsyncOperation<TResult>
    {
        internal static IAsyncOperation<TResult> Run(System.Func<CancellationToken, TResult> work)
        {
            var operation = new Operation<TResult>();
            operation.Running = Task.Run(() =>
            {
                TResult result = work(operation.Cancellation.Token);
                operation.Cancellation.Token.ThrowIfCancellationRequested();
                return result;
            }, operation.Cancellation.Token);
            return operation;
        }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) { return ((Operation)source).Running; }
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return (Task<TResult>)((Operation)source).Running; }
    }
}
