/*
 * Carries the url, port, pin and token strings of the connection data; the constructor stores all
 * four unchanged.
 */
namespace MFS_Companion.Models
{
    class QRCodeConnectionData
    {
        public string url;
        public string port;
        public string pin;
        public string token;

        public QRCodeConnectionData(string url, string port, string pin, string token)
        {
            this.url = url;
            this.port = port;
            this.pin = pin;
            this.token = token;
        }
    }
}
