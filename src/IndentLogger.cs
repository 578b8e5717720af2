/*
 * Wraps a log4net logger so that each Info message is prefixed with two spaces per indentation
 * level, which callers raise and lower around nested work.
 */
using log4net;

namespace TwoWaySync
{
	public class IndentLogger
	{
		private int _indentationLevel;
		private ILog _logger;

		public IndentLogger(ILog logger)
		{
			_logger = logger;
			_indentationLevel = 0;
		}

		public void IndentUp()
		{
			_indentationLevel++;
		}

		public void IndentDown()
		{
			_indentationLevel--;
		}

		public void Info(string message)
		{
			_logger.Info(new string(' ', _indentationLevel * 2) + message);
		}
	}
}
