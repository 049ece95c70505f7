/*
 * Runs the conversions of one converter one at a time on a dedicated long-running task. Convert
 * only enqueues the request together with its operation and two callbacks. The worker marks the
 * operation Execution, runs the converter, then passes the result path to the success callback or
 * any exception to the failure callback. Dispose cancels the token and disposes the collection,
 * which ends the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using PilotFilesListener.Converters;
using PilotFilesListener.Operations;

namespace PilotFilesListener
{
    class ConvertingQueue : IDisposable
    {
        /// <summary>
        /// Each item holds the request, the operation, the success callback and the failure
        /// callback.
        /// </summary>
        private readonly BlockingCollection<Tuple<ConverterRequest, IOperationBuilder, Action<string>, Action<Exception>>> _queue = 
            new BlockingCollection<Tuple<ConverterRequest, IOperationBuilder, Action<string>, Action<Exception>>>();

        private readonly CancellationToken _ct;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Task _processingTask;

        public ConvertingQueue(ICadFarmConverter converter)
        {
            Converter = converter;
            _cancellationTokenSource = new CancellationTokenSource();
            _ct = _cancellationTokenSource.Token;
            // LongRunning asks for a dedicated thread, since the worker blocks on the collection
            // for the queue's whole lifetime.
            _processingTask = Task.Factory.StartNew(Process, _ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public ICadFarmConverter Converter { get; }

        public void Convert(ConverterRequest request, IOperationBuilder operation, Action<string> successAction, Action<Exception> failedAction)
        {
            // After Dispose this throws, and ChangeProcessor's outer catch then marks the
            // operation as failed.
            _queue.Add(new Tuple<ConverterRequest, IOperationBuilder, Action<string>, Action<Exception>>(request, operation, successAction, failedAction), _ct);
        }

        private void Process()
        {
            try
            {
                // Blocks until an item arrives; cancellation ends the loop with an
                // OperationCanceledException caught below.
                foreach (var request in _queue.GetConsumingEnumerable(_ct))
                {
                    try
                    {
                        request.Item2.ChangeStatus(ServerOperationStatus.Execution);

                        var resultPath = Converter.Convert(request.Item1);

                        request.Item3(resultPath);
                    }
                    catch (Exception e)
                    {
                        // An exception thrown by the success callback also ends up here.
                        request.Item4(e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            // A worker that was busy when Dispose ran finds the collection disposed.
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _queue?.Dispose();
        }
    }
}
