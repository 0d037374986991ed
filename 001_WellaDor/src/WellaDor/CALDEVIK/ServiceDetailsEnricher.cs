/*
 * Stamps each log event with Hotel and Version properties from its two settable strings for the
 * output templates; AddPropertyIfAbsent keeps any value an event already carries.
 */
using Serilog.Core;
using Serilog.Events;
using System;

namespace WellaDor.CALDEVIK
{
    class ServiceDetailsEnricher : ILogEventEnricher
    {
        public string ServiceHotel { get; set; }

        public string ServiceVersion { get; set; }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Hotel", ServiceHotel));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Version", ServiceVersion));
        }

    }
}
