/*
 * Checks RestClient against a local HTTPS sensor service: a reading it serves comes back verbatim,
 * and a service started with no readings makes makeRequest throw.
 */
using System;
using Mimevo.Client;
using Xunit;

namespace Mimevo.Tests
{
    public class RestClientTests
    {
        [Fact]
        public void MakeRequestReturnsTheServedBodyAndThrowsWhenNotOk()
        {
            using (SensorWebService.SensorWebService service = SensorWebServices.Start("{\"room\":\"kitchen\"}"))
            {
                // Port comes from the service, since Start binds port 0.
                RestClient request = new RestClient { EndPoint = "https://127.0.0.1:" + service.Port + "/" };
                Assert.Equal("{\"room\":\"kitchen\"}", request.makeRequest());
            }

            using (SensorWebService.SensorWebService silent = SensorWebServices.Start())
            {
                RestClient request = new RestClient { EndPoint = "https://127.0.0.1:" + silent.Port + "/" };
                // Any exception type passes.
                Assert.ThrowsAny<Exception>(() => request.makeRequest());
            }
        }
    }
}
