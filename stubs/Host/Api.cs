// Stand-in for the host program's protection of stored secrets. The real host encrypts them for
// the signed-in user; this stand-in keeps them as Base64 of their UTF-8 text.
using System.Text;

namespace ManicTime.Api
{
    public interface IPE
    {
        string Decrypt(string protectedText);
    }

    public class PE : IPE
    {
        public string Decrypt(string protectedText) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}
