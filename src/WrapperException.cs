/*
 * Base for exceptions that wrap another error and add an optional readable message and
 * machine-readable details. The constructor builds Message from the concrete type's name plus the
 * inner message. ExtraMessage and ExtraDetails fall back to values found on nested
 * WrapperExceptions when this instance has none.
 */
using System;

namespace TwoWaySync
{
    public abstract class WrapperException : ApplicationException
    {
        /// <summary>
        /// Instance details. May be overridden in InnerException.
        /// </summary>
        protected string _extraMessage;

        /// <summary>
        /// Instance details. May be overridden in InnerException.
        /// </summary>
        protected string _extraDetails;

        public WrapperException(Type exceptionType, Exception innerException, string extraMessage, string extraDetails)
            : base(GetMessage(exceptionType, innerException, extraMessage), innerException)
        {
            _extraMessage = extraMessage;
            _extraDetails = extraDetails;
        }

        public WrapperException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// With an inner error: "Exception: DavStorageException; InnerException: &lt;inner
        /// message&gt; &lt;extra&gt;", the extra part only when given. Without one: "Exception:
        /// DavStorageException; Message: &lt;extra&gt;".
        /// </summary>
        private static string GetMessage(Type exceptionType, Exception innerException, string extraMessage)
        {
            if (innerException != null)
            {
                var innerMessage = (extraMessage == null)
                                        ? innerException.Message
                                        : innerException.Message + ' ' + extraMessage;
                return string.Format("Exception: {0}; InnerException: {1}", exceptionType.Name, innerMessage);
            }
            return string.Format("Exception: {0}; Message: {1}", exceptionType.Name, extraMessage);
        }

        /// <summary>
        /// Additional message. If not set explicitly, may be substituted by InnerException value.
        /// </summary>
        public string ExtraMessage
        {
            get
            {
                if (_extraMessage != null)
                {
                    return _extraMessage;
                }
                else if (InnerException != null && InnerException is WrapperException)
                {
                    // x.ExtraMessage runs this same getter on x, so the lookup recurses down the
                    // whole chain of nested WrapperExceptions and returns the first non-null
                    // value; a non-wrapper inner exception ends the search with null.
                    var x = (WrapperException)InnerException;
                    if (x.ExtraMessage != null)
                    {
                        return x.ExtraMessage;
                    }
                    else
                    {
                        var y = x.InnerException as WrapperException;
                        if (y != null && y.ExtraMessage != null)
                        {
                            return y.ExtraMessage;
                        }
                    }
                }
                return _extraMessage;
            }
        }

        /// <summary>
        /// Additional machine-readable and large information. If not set explicitly, may be substituted by InnerException value.
        /// </summary>
        public string ExtraDetails
        {
            get
            {
                if (_extraDetails != null)
                {
                    return _extraDetails;
                }
                else if (InnerException != null && InnerException is WrapperException)
                {
                    // Same chain search as ExtraMessage; SaveFromFile relies on it to copy the
                    // server error body from a caught DavStorageException.
                    var x = (WrapperException)InnerException;
                    if (x.ExtraDetails != null)
                    {
                        return x.ExtraDetails;
                    }
                    else
                    {
                        var y = x.InnerException as WrapperException;
                        if (y != null && y.ExtraDetails != null)
                        {
                            return y.ExtraDetails;
                        }
                    }
                }
                return _extraDetails;
            }
        }
    }
}
