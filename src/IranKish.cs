/*
 * Runs sales on a serial Ingenico terminal through the Kiccc driver. The constructor starts the
 * driver service with fixed port settings. PurchaseAsync blocks on the driver's Sale call, which
 * returns an XML reply; BuildResponse flattens that reply into element-name/text pairs and maps
 * them onto a Response raised through ResponseEvent. The finalizer stops and disposes the driver.
 */
using System;
using System.Globalization;
using Kiccc.Ing.PcPos;
using System.Collections;
using System.Xml;
using Kiccc.Ing.PcPos.Serial;
using System.IO;

namespace PosManager
{
    public partial class IranKish : IPos
    {
        private SerialIngenico _driver;

        public event ResponseEventDelegate ResponseEvent;

        public bool CancelAvailable
        {
            get { return false; }
        }

        public bool CancelPurchase()
        {
            return false;
        }

        public IranKish(string serialNo, string acceptorId
            , string terminalId, string comPort, int responseTimeout)
        {
            _driver = new SerialIngenico();
            // Port settings are fixed at 115200 baud, 8 data bits, one stop bit and no parity;
            // only the port name and timeout come from the caller.
            _driver.InitiateService(serialNo, acceptorId, terminalId, comPort
                , 115200, 8, SerialPortStopBit.One, SerialPortParity.None, responseTimeout);
            _driver.ResponseReceived += new ResponseReceivedEventHandler(_driver_ResponseReceived);
        }

        private void _driver_ResponseReceived(object sender, ResponseReceivedEventArgs e)
        {
        }

        public void PurchaseAsync(decimal amount)
        {
            // Sale returns the whole reply as a string, so the event is raised synchronously on
            // the calling thread after parsing; if parsing throws, the exception propagates and no
            // event is raised.
            var response = _driver.Sale(amount.ToString(CultureInfo.InvariantCulture));
            ResponseEvent(PosType.IranKish, BuildResponse(response));
        }

        public Response BuildResponse(string responseString)
        {
            Response posResponse = new Response();

            XmlReader reader = XmlReader.Create(new StringReader(responseString));
            Hashtable list = new Hashtable();

            string identifier = "";
            // Text is stored under the most recently opened element. The name is cleared at each
            // end tag, so text after a closing tag is not attributed to it. Nesting is flattened,
            // and parent elements keep an empty string.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Hashtable.Add throws on a repeated key, so a reply that uses the same
                    // element name twice fails here.
                    list.Add(reader.Name, "");
                    identifier = reader.Name;
                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    if (list.ContainsKey(identifier))
                        list[identifier] = reader.Value;
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                    identifier = "";
            }

            // A text element missing from the reply, as in a refusal without card or reference,
            // is left null; Amount and RespCode must be present and parse as integers.
            posResponse.ReferenseNumber = (string)list["RRN"];
            posResponse.ErrorCode = int.Parse(list["RespCode"].ToString());
            posResponse.TrackingNumber = (string)list["TraceNo"];
            // Joined with a single space, e.g. "A" and "B" give "A B"; a missing part adds
            // nothing.
            posResponse.DateTime = list["TransactionDate"] + " " + list["TransactionTime"];
            posResponse.Amount = int.Parse(list["Amount"].ToString());
            posResponse.TerminalNumber = (string)list["TerminalId"];
            posResponse.CardNumber = (string)list["Pan"];
            // Only RespCode 0 marks success. Codes outside the switch keep Success false and leave
            // ErrorDescription null.
            posResponse.Success = false;
            switch (posResponse.ErrorCode)
            {
                case -999: posResponse.ErrorDescription = "خطای غیرقابل تشخیص"; break;
                case -998: posResponse.ErrorDescription = "زمان تراکنش به پایان رسیده است"; break;
                case -203: posResponse.ErrorDescription = "تنظیمات پذیرنده دستگاه اشتباه است"; break;
                case -202: posResponse.ErrorDescription = "تنظیمات ترمینال دستگاه اشتباه است"; break;
                case -201: posResponse.ErrorDescription = "تنظیمات پورت دستگاه اشتباه است"; break;
                case -200: posResponse.ErrorDescription = "تراکنش نامعتبر است"; break;
                case -100: posResponse.ErrorDescription = "اطلاعات اشتباه است"; break;
                case -1: posResponse.ErrorDescription = "عملیات لغو شد"; break;
                case 0: posResponse.Success = true; break;
            }

            return posResponse;
        }

        /// <summary>
        /// Runs on the finalizer thread whenever the object is collected, so the driver service
        /// stays open until then.
        /// </summary>
        ~IranKish()
        {
            _driver.TerminateService();
            _driver.Dispose();
        }
    }
}
