/*
 * Exposes the fiscal printer through a self-hosted Nancy web host bound to the configured URI. The
 * printer, logger and configuration are kept in static fields so that code outside this instance
 * can reach them. The constructor stores them and builds the host, Start opens the host, and Stop
 * shuts it down.
 */
using FiscalPrinter;
using Nancy.Hosting.Self;
using System;
using Newtonsoft.Json.Linq;
using PMSDefinitions;
using Dapper;
using Serilog;

namespace FrCmdSource.CALDEVIK
{
    public class JalrevexWebClient : ICmdSource
    {
        
        public static IFiscalPrinter _fr;
        public static Serilog.ILogger _log; 

        protected NancyHost WebHost;
        public static JalrevexWebServerConfiguration WebSrvConfig; 
        public JalrevexWebClient(ref IFiscalPrinter printer, ref Serilog.ILogger log, ref JalrevexWebServerConfiguration jalrevexWebServerConfig)
        {
           
            try
            {
                _fr = printer;
                _log = log;
                WebSrvConfig = jalrevexWebServerConfig;
                // If the URI is invalid, the error is logged and WebHost stays null. Start and
                // Stop then skip it through the null-conditional calls.
                WebHost = new NancyHost(new Uri(WebSrvConfig.Uri));
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message ?? "");
            }
        }

       
        public void Start()
        {
            try
            {
                // web сервер

                WebHost?.Start();
                // If this self-test throws, the catch below logs it after the host has already
                // started.
                var res = _fr.EasyTest(@"Используется ФР: ");
                _log.Information("Источник JalrevexWebClient запущен! {res}", res);
            }
            catch (Exception ex)
            {
                _log.Error("Ошибка при запуске источника JalrevexWebClient  {Message}", ex.Message);
            }
        }
        
        public void CmdWatcher(object source, System.Timers.ElapsedEventArgs e)
        {
            
        }

        public void Stop()
        {
            WebHost?.Stop();
            _log.Information("Источник JalrevexWebClient остановлен!");
        }
    }
}
