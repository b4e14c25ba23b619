// One purchase through PosManager, as a till program makes it:
//   Purchase <PosType> <amount> <arguments of the matching Setup…Pos call, in its order>
// Where the first of those arguments is an IP address, the network overload is used. While the
// purchase waits, a line "c" on standard input calls CancelPurchase.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using PosManager;

class Program
{
    static int Main(string[] args)
    {
        var posType = (PosType)Enum.Parse(typeof(PosType), args[0]);
        string[] setupArgs = args.Skip(2).ToArray();
        IPAddress ip;
        bool network = IPAddress.TryParse(setupArgs[0], out ip);

        var manager = new PosManager.PosManager();
        var setup = typeof(PosManager.PosManager).GetMethods().Single(m => m.Name == "Setup" + posType + "Pos"
            && m.GetParameters().Length == setupArgs.Length
            && (m.GetParameters()[0].ParameterType == typeof(IPAddress)) == network);
        setup.Invoke(manager, setup.GetParameters().Select((p, i) => p.ParameterType == typeof(IPAddress) ? ip
            : p.ParameterType == typeof(int) ? (object)int.Parse(setupArgs[i]) : setupArgs[i]).ToArray());

        Response response = null;
        var done = new ManualResetEvent(false);
        manager.ResponseEvent += (type, r) => { response = r; done.Set(); };
        manager.PurchaseAsync(posType, decimal.Parse(args[1]));

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim() == "c")
                    Console.WriteLine("CancelPurchase: " + manager.CancelPurchase());
        }) { IsBackground = true }.Start();
        done.WaitOne();

        foreach (var property in typeof(Response).GetProperties())
            Console.WriteLine(property.Name + ": " + property.GetValue(response));
        return response.Success ? 0 : 1;
    }
}
