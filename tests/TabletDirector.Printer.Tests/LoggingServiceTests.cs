/*
 * Checks the text LoggingService writes through NLog. Every logger is routed into an in-memory
 * target whose layout joins the message and the exception's message with "|".
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace TabletDirector.Printer.Tests
{
    public class LoggingServiceTests
    {
        /// <summary>
        /// Replaces the global NLog configuration, so each test gets a fresh target and its Logs
        /// hold only that test's lines.
        /// </summary>
        private static MemoryTarget LogToMemory()
        {
            var target = new MemoryTarget { Layout = "${message}|${exception:format=message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
            return target;
        }

        [Fact]
        public void InfoWithArgsFillsThePlaceholders()
        {
            var target = LogToMemory();

            new LoggingService("Test").Info("Printing {0}", "invoice.pdf");

            // Nothing follows "|" because no exception was logged; the expected "Message: " prefix
            // is part of what is tested.
            Assert.Equal("Message: Printing invoice.pdf|", Assert.Single(target.Logs));
        }

        [Fact]
        public void ErrorExceptionCarriesTheException()
        {
            var target = LogToMemory();

            new LoggingService("Test").ErrorException("Error printing message", new InvalidOperationException("paper jam"));

            Assert.Equal("Message: Error printing message|paper jam", Assert.Single(target.Logs));
        }
    }
}
