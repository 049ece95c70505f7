/*
 * Journal writer that is also disposable and can open a database transaction.
 */
using System;
using System.Data;

namespace PilotFilesListener.Operations
{
    internal interface ILogDatabaseWriter : ILogWriter, IDisposable
    {
        IDbTransaction BeginTransaction();
    }
}
