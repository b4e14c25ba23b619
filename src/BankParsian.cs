/*
 * Talks to a terminal directly over a serial port using a length-prefixed tag-length-value
 * protocol. PurchaseAsync builds the request fields, wraps them in an RQ tag, adds a length prefix
 * and writes the frame in code page 1256. ReceiveData then reads the reply frame, and
 * BuildResponse splits its fields into a Response. ResponseEvent is raised on the calling thread
 * before PurchaseAsync returns, including when the port cannot be opened.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace PosManager
{
    internal class BankParsian : IPos
    {

        SerialPort serialPort;
        /// <summary>
        /// Milliseconds, used as the serial read timeout while waiting for the reply.
        /// </summary>
        int responseTimeout;
        public event ResponseEventDelegate ResponseEvent;

        public bool CancelAvailable
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// حالت پورت سریال
        /// </summary>
        /// <param name="comPortName"></param>
        public BankParsian(string comPortName,int responseTimeout)
        {
            this.comPortName = comPortName;
            this.responseTimeout = responseTimeout;
        }

        #region Method

        /// <summary>
        /// Set by the constructor. Field initializers run before the constructor body, so the empty
        /// default is always overwritten.
        /// </summary>
        string comPortName = "";

        public void PurchaseAsync(decimal amount)
        {
            Response response = new Response();
            TlvMessage btlv = new TlvMessage();
            btlv.AddTag("PR", "000000");//نوع تراکنش صفر
            btlv.AddTag("AM", amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            btlv.AddTag("CU", "364");//شماره ارز
            btlv.AddTag("R1", "");//اطلاعات رزرو بانک تجارت
            btlv.AddTag("R2", "");//اطلاعات رزرو بانک تجارت
            btlv.AddTag("T1", "");//شماره تلفن پذیرنده
            btlv.AddTag("T2", "");//شماره تلفن پذیرنده
            btlv.AddTag("SV", "");//فسمت مالیات و عوارض
            btlv.AddTag("SG", "");//قسمت مالیات و عوارض
            btlv.AddTag("AD", "");//اطلاعات اضافی 1
            btlv.AddTag("PD", "1");//چاپ رسید یک

            string data = btlv.ToString();

            btlv = new TlvMessage();
            // The whole field string becomes the value of a single RQ tag, so the terminal
            // receives one nested request.
            btlv.AddTag("RQ", data);
            // A four-digit, zero-padded character count precedes the wrapped message; for example,
            // a 60-character message is sent as "0060" followed by the message. Code page 1256
            // encodes each character as one byte, so the character count equals the number of
            // bytes that follow.
            byte[] buffer = Encoding.GetEncoding(1256).GetBytes(btlv.ToString().Length.ToString().PadLeft(4, '0') + btlv);

            // Created once and reused. It is reopened below whenever an earlier reply has closed
            // it.
            if (serialPort == null)
                serialPort = new SerialPort(comPortName, 19200, Parity.None, 8, StopBits.One);
            try
            {
                if (!serialPort.IsOpen)
                    serialPort.Open();
                serialPort.RtsEnable = false;
                serialPort.DtrEnable = false;
            }
            catch
            {
                response.ErrorDescription = string.Format("پورت {0} باز نشد", comPortName);
                ResponseEvent(PosType.BankParsian, response);
                return;
            }

            try
            {
                // Bytes left from an earlier exchange are dropped in both directions, so the
                // length read next belongs to this reply.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                serialPort.ReadTimeout = responseTimeout;
                serialPort.Write(buffer, 0, buffer.Length);
                response = ReceiveData();
            }
            catch
            {
                // Reached when clearing the buffers or writing fails. Exceptions raised while
                // reading are handled inside ReceiveData.
                response.ErrorDescription = string.Format("اطلاعات از پورت {0} ارسال نشد", comPortName);
            }

            ResponseEvent(PosType.BankParsian, response);

        }

        private Response ReceiveData()
        {
            // Reads exactly four length bytes, then exactly that many payload bytes. Each loop
            // keeps calling Read because a serial Read may return fewer bytes than requested; for
            // example, a header of "0042" makes the second loop collect 42 bytes.
            byte[] len = new byte[4];
            byte[] buffer = new byte[500];
            Response response = new Response();

            try
            {
                int readBytes = 0;
                do
                {
                    int rd = serialPort.Read(len, readBytes, 4 - readBytes);
                    readBytes += rd;
                } while (readBytes != 4);

                // The header must be ASCII digits. A non-numeric header throws here, and the
                // method returns an empty response.
                int _streamSize = int.Parse(Encoding.ASCII.GetString(len));
                buffer = new byte[_streamSize];
                readBytes = 0;
                do
                {
                    int rd = serialPort.Read(buffer, readBytes, _streamSize - readBytes);
                    readBytes += rd;
                } while (readBytes != _streamSize);

                string responseString = Encoding.GetEncoding(1256).GetString(buffer);
                response = BuildResponse(responseString);

            }
            catch (Exception e)
            {
                // Only a timeout gets a message, recognised by its type so that a localized
                // runtime's text does not hide it. Any other exception returns an empty response
                // with Success false.
                if (e is TimeoutException)
                {
                    response.ErrorDescription = "تراکنش انجام نشد ، بازه زمانی انجام تراکنش پایان یافته است";
                }
            }
            finally
            {
                // The port is closed after every read attempt, successful or not, so the next
                // purchase opens it again.
                serialPort.Close();
            }
            return response;
        }


        public Response BuildResponse(string responseString)
        {
            Response response = new Response();

            // The first five characters are skipped as the outer header. Each pass then takes a
            // two-character tag, a three-digit length and that many characters of value; for
            // example, "RS00200" gives tag RS with value "00". A remainder of five characters or
            // fewer ends the loop.
            responseString = responseString.Remove(0, 5);
            while (responseString.Length > 5)
            {
                string tag = responseString.Substring(0, 2);
                int len = int.Parse(responseString.Substring(2, 3));

                responseString = responseString.Remove(0, 5);
                string value = responseString.Substring(0, len);

                responseString = responseString.Remove(0, len);
                switch (tag)
                {
                    case "RS":
                        // A non-zero code gets a fixed text, with a general message for codes not
                        // listed. Success is true only for 0.
                        response.ErrorCode = int.Parse(value);
                        #region Error Description
                        if (response.ErrorCode > 0)
                        {
                            switch (response.ErrorCode)
                            {
                                case 12:
                                    response.ErrorDescription = "تراکنش نامعتبر است";
                                    break;
                                case 50:
                                    response.ErrorDescription = "عدم برقراری ارتباط با مرکز";
                                    break;
                                case 51:
                                    response.ErrorDescription = "موجودی کافی نمی باشد";
                                    break;
                                case 54:
                                    response.ErrorDescription = "تاریخ انقضای کارت سپری شده است";
                                    break;
                                case 55:
                                    response.ErrorDescription = "رمز کارت اشتباه است";
                                    break;
                                case 56:
                                    response.ErrorDescription = "کارت نامعتبر است";
                                    break;
                                case 58:
                                    response.ErrorDescription = "پایانه غیر مجاز است";
                                    break;
                                case 61:
                                    response.ErrorDescription = "مبلغ تراکنش بیش از حد مجاز می باشد";
                                    break;
                                case 65:
                                    response.ErrorDescription = "تعداد دفعات ورود رمز غلط بیش از حد مجاز است";
                                    break;
                                case 99:
                                    response.ErrorDescription = "لغو درخواست";
                                    break;
                                default:
                                    response.ErrorDescription = "مشکلی در پرداخت با دستگاه به وجود آمده است";
                                    break;
                            }
                        }
                        #endregion

                        response.Success = response.ErrorCode == 0;
                        break;
                    case "TR":
                        response.TrackingNumber = value;
                        break;
                    case "RN":
                        response.ReferenseNumber = value;
                        break;
                    case "TM":
                        response.TerminalNumber = value;
                        break;
                    case "AM":
                        response.Amount = int.Parse(value);
                        break;
                    case "PN":
                        response.CardNumber = value;
                        break;
                    case "TI":
                        response.DateTime = value;
                        break;
                    // SR and PD are recognised but not stored. Any other tag not listed is skipped
                    // the same way.
                    case "SR":
                        break;
                    case "PD":
                        break;
                }
            }
            return response;

        }
        #endregion
        public bool CancelPurchase()
        {
            return false;
        }

        /// <summary>
        /// Closes the port if the object is collected while the port is still open.
        /// </summary>
        ~BankParsian()
        {
            if (serialPort != null)
                serialPort.Close();
            serialPort = null;
        }
    }
}
