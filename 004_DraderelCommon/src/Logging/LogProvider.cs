/*
 * Base for log sinks. Handle guards the abstract OnHandle, and each provider gets its own Logger
 * tagged with itself as source.
 */
using System;

namespace Draderel.Common.Logging
{
    public abstract class LogProvider
    {
        protected readonly Logger log;

		protected LogProvider(bool writeLive = false)
        {
		    log = new Logger(Log.Provider, this, writeLive);
        }

        protected abstract LogMessage OnHandle(LogMessage message, bool writeLive = false);

	    public Logger Logger
	    {
		    get
		    {
			    return log;
		    }
	    }

		public LogMessage Handle(LogMessage message, bool writeLive = false)
        {
            if (message.Source != this)
            {
                try
                {
                    return OnHandle(message, writeLive);
                }
                catch (Exception e)
                {
					// Only errors on messages without a source are reported, so a failure while
					// handling a provider's own message doesn't start another round of logging.
					if(message.Source == null)
						log.Error("Exception in {0}.OnHandle: {1}", GetType().Name, e);
                }
            }
            // Returning the unchanged message keeps LoggerGroup's loop going after a skip or a
            // failure.
            return message;
        }
    }
}
