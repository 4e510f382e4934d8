/*
 * Status values for a device search, written as subclasses of an empty base so that receivers tell
 * them apart by type. They cover a search starting on a connection, a connection error, a found
 * device, completion with a count, and overall failure.
 */
using System;
using Cyvira.Core.Devices;

namespace Cyvira.Core.Data
{
    /// <summary>
    /// Carries no data; switch on the subtype to read the fields.
    /// </summary>
    public abstract class SearchStatus
    {
    }
    
    public class StartSearchStatus : SearchStatus
    {
        public string DeviceID { get; }
        public Connection Connection { get; }
        
        public StartSearchStatus(string deviceID, Connection connection)
        {
            DeviceID = deviceID;
            Connection = connection;
        }
    }
    
    /// <summary>
    /// Holds the failing Connection along with its exception, unlike SearchFailedStatus, which
    /// holds only the error.
    /// </summary>
    public class ConnectionErrorStatus : SearchStatus
    {
        public Connection Connection { get; }
        public Exception Error { get; }
        
        public ConnectionErrorStatus(Connection connection, Exception error)
        {
            Connection = connection;
            Error = error;
        }
    }
    
    public class DeviceFoundStatus : SearchStatus
    {
        public IDevice Device { get; }

        public DeviceFoundStatus(IDevice device)
        {
            Device = device;
        }
    }
    
    public class SearchCompleteStatus : SearchStatus
    {
        public int Count { get; }

        public SearchCompleteStatus(int count)
        {
            Count = count;
        }
    }
    
    public class SearchFailedStatus : SearchStatus
    {
        public Exception Error { get; }

        public SearchFailedStatus(Exception error)
        {
            Error = error;
        }
    }
}
