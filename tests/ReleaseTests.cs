/*
 * Checks that Release.Parse refuses a well-formed envelope whose signature comes from an unrelated
 * key, and that it throws InvalidDataException with the expected message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EG.Tests
{
    public class ReleaseTests
    {
        [Fact]
        public void ParseRefusesAnEnvelopeSignedWithAnotherKey()
        {
            byte[] payload=Encoding.UTF8.GetBytes("{\"schema\":1,\"sequence\":700}");
            byte[] signature;
            // A new 3072-bit key is generated on each run, so this signature cannot match the key
            // Parse verifies against.
            using(var rsa=new RSACryptoServiceProvider(3072)) signature=rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256"));
            string envelope="{\"payload\":\""+Convert.ToBase64String(payload)+"\",\"signature\":\""+Convert.ToBase64String(signature)+"\"}";
            var error=Assert.Throws<InvalidDataException>(()=>Release.Parse(Encoding.UTF8.GetBytes(envelope),600));
            Assert.Equal("Подпись обновления не подтверждена. Установка остановлена.",error.Message);
        }
    }
}
