/*
 * Runs a caller-supplied file operation with retries. sync calls it until one call returns without
 * throwing or the tries run out, pausing between attempts. async does the same on a new thread by
 * packing its arguments into FileOpsParameters for DoFileOpWithParameters. Each attempt's
 * exception goes to the optional handler, and any other error is logged.
 */
using System;
using EchoLogging;
using System.Threading;

namespace Echo
{
    class FileOps
    {
        public delegate void FileOperationExceptionHandler(Exception ex);
        public delegate void FileOperation(object param);

        /// <summary>
        /// Returns true on the first attempt that completes. Returns false for a null operation, a
        /// maxTries of zero or less, or when every attempt throws. With delay 500 and maxTries 20
        /// there are at most 20 calls and 20 pauses, about ten seconds of sleep, because a pause
        /// also follows the last failure.
        /// </summary>
        public static bool sync(int delay, int maxTries, FileOperation fileOp, object fileOpParam, FileOperationExceptionHandler handler)
        {
            try
            {
                if (fileOp == null)
                {
                    return false;
                }

                int tries = 0;
                while (tries < maxTries)
                {
                    try
                    {
                        fileOp(fileOpParam);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        if (handler != null)
                        {
                            // An exception thrown by the handler itself escapes to the outer
                            // catch, which logs it and ends the retries with false.
                            handler(ex);
                        }
                    }

                    ++tries;

                    if(delay > 0)
                    {
                        Thread.Sleep(delay);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error doing synchronous FileOp: {0}", ex.ToString());
            }

            return false;
        }

        public static void DoFileOpWithParameters(object obj)
        {
            try
            {
                FileOpsParameters parameters = (FileOpsParameters)obj;
                // The bool from sync is dropped, so a thread started by async reports no result.
                FileOps.sync(parameters.delay, parameters.maxTries, parameters.FileOperation, parameters.FileOperationParam, parameters.ExceptionHandler);
            }
            catch (Exception ex)
            {
                Logging.Error("Error doing FileOp: {0}", ex.ToString());
            }
        }

        public static void async(int delay, int maxTries, FileOperation fileOp, object fileOpParam, FileOperationExceptionHandler handler)
        {
            try
            {
                // build params
                FileOpsParameters parameters = new FileOpsParameters();
                parameters.delay = delay;
                parameters.maxTries = maxTries;
                parameters.FileOperation = fileOp;
                parameters.FileOperationParam = fileOpParam;
                parameters.ExceptionHandler = handler;

                // build thread and start it up
                Thread newThread = new Thread(new ParameterizedThreadStart(DoFileOpWithParameters));
                newThread.Start(parameters);
            }
            catch (Exception ex)
            {
                Logging.Error("Error starting async FileOp: {0}", ex.ToString());
            }
        }
    }

    class FileOpsParameters
    {
        public FileOps.FileOperation FileOperation;
        public object FileOperationParam;
        public FileOps.FileOperationExceptionHandler ExceptionHandler;
        /// <summary>
        /// async always overwrites both defaults with its own arguments.
        /// </summary>
        public int delay = 500;
        public int maxTries = 20;
    }
}
