using System;
using TwoWaySync;

namespace TwoWaySync
{
    /// <summary>
    /// This exception wraps exceptions specific to local and remote storage related exceptions.
    /// </summary>
    public abstract class StorageException : WrapperException
    {
        /// <summary>
        /// Storage timestamp known when the error happened; null when not known, MinValue when no
        /// time could be determined.
        /// </summary>
        protected DateTime? _lastModified;

        public StorageException(Type exceptionType,
            Exception innerException, DateTime? lastModified, 
            string extraMessage, string extraDetails)
            : base(exceptionType, innerException, extraMessage, extraDetails)
        {
            _lastModified = lastModified;            
        }        

        /// <summary>
        /// LastModified from storage.
        /// </summary>
        public DateTime? LastModified
        {
            get { return _lastModified; }
        }        
    }
}
