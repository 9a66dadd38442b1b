using System.Net;

namespace Mimevo.Tests
{
    static class SensorWebServices
    {
        /// <summary>
        /// Starts the sensor web service stand-in with these readings; this process trusts its certificate.
        /// </summary>
        public static SensorWebService.SensorWebService Start(params string[] readings)
        {
            SensorWebService.SensorWebService service = new SensorWebService.SensorWebService(0, readings);
            string trusted = service.Certificate.GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => certificate.GetCertHashString() == trusted;
            return service;
        }
    }
}
