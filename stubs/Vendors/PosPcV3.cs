// Stand-in for Bank Mellat's PC-POS library (POS_PC_v3), written from BankMellat's calls: a
// transaction object over the connection settings, one link per purchase.
using System.Collections.Generic;
using Vendors;

namespace POS_PC_v3
{
    public class Transaction
    {
        private readonly Connection connection;

        public Transaction(Connection connection)
        {
            this.connection = connection;
        }

        public Result Debits_Goods_And_Service(string transactionType, string amount, string paymentId, string billId, string additionalData)
        {
            TerminalLink link;
            int timeout;
            bool serial = connection.CommunicationType == "SERIAL";
            if (serial)
            {
                link = TerminalLink.Serial(connection.PC_PORT_Name, connection.PC_PORT_BaudRate.ToString());
                timeout = connection.PC_PORT_ReadTimeout;
            }
            else if (connection.CommunicationType == "TCP/IP")
            {
                link = new TerminalLink(connection.POS_IP, connection.POS_PORTtcp);
                timeout = TerminalLink.DefaultTimeout;
            }
            else
                return new Result { ReturnCode = 165 };

            using (link)
            {
                if (!link.Open())
                    return new Result { ReturnCode = serial ? 117 : 168 };
                Dictionary<string, string> answer;
                if (link.Purchase(amount, timeout, out answer) != LinkResult.Answered)
                    return new Result { ReturnCode = serial ? 107 : 170 };
                var result = new Result
                {
                    ReturnCode = answer["RS"] == "00" ? 100 : 109,
                    TotalAmount = answer["AM"],
                    PAN = answer["PN"].Substring(0, 4),
                    SerialTransaction = answer["RN"],
                    TraceNumber = answer["TR"],
                    TerminalNo = answer["TM"]
                };
                string date, time;
                TerminalLink.SplitTime(answer["TI"], out date, out time);
                result.TransactionDate = date;
                result.TransactionTime = time;
                return result;
            }
        }

        public class Connection
        {
            public string CommunicationType { get; set; }
            public string POS_IP { get; set; }
            public int POS_PORTtcp { get; set; }
            public string PC_PORT_Name { get; set; }
            public int PC_PORT_BaudRate { get; set; }
            public int PC_PORT_ReadTimeout { get; set; }
        }
    }

    public class Result
    {
        public int ReturnCode { get; set; }
        public string TotalAmount { get; set; }
        public string PAN { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string SerialTransaction { get; set; }
        public string TraceNumber { get; set; }
        public string TerminalNo { get; set; }
    }
}
