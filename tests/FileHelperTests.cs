using System;
using System.IO;
using System.Text;
using BelnoLio.AddIn.Helper;
using Xunit;

namespace BelnoLio.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void Base64ContentIsTheFileBytes()
        {
            var path = Path.GetTempFileName();
            try
            {
                var bytes = Encoding.UTF8.GetBytes("contrat signé\r\n\0\u00ff");
                File.WriteAllBytes(path, bytes);

                Assert.Equal(Convert.ToBase64String(bytes), JDAddinHelper.GetBase64StringFileContent(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(" a b?.txt ", "a_b.txt")]
        [InlineData("?*<>|:é", "")]
        public void ValidFileNameKeepsLettersDigitsDotsAndUnderscores(string name, string expected)
        {
            Assert.Equal(expected, JDAddinHelper.GetValidFileName(name));
        }
    }
}
