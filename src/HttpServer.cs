using System;
using System.Data;

namespace WorkTime
{
    // Reports and the web server: issue "Excel reports".
    public static class HttpServer
    {
        public static bool WithPhoto;

        public static DataTable MakeReport(DateTime from, DateTime to)
        {
            throw new NotImplementedException();
        }

        public static string DataTableToXML(DataTable table)
        {
            throw new NotImplementedException();
        }

        public static void StartServer()
        {
        }
    }
}
