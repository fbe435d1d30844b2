using Android.Content;
using System.Collections.Generic;
using System.Linq;

namespace WorkTime
{
    public  class TelegramChat
    {
        public long id { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string type { get; set; }
    }
    public class TelegramFrom
    {
        public long id { get; set; }
        public bool is_bot { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string language_code { get; set; }
    }
    public class TelegramDocument
    {
        public string file_name { get; set; }
        public string mime_type { get; set; }
        public string file_id { get; set; }
        public string file_unique_id { get; set; }
        public int file_size { get; set; }
    }
    public  class TelegramMessage
    {
        public int message_id { get; set; }
        public TelegramFrom from { get; set; }
        public TelegramChat chat { get; set; }
        public int date { get; set; }
        public string text { get; set; }
        public TelegramDocument document { get; set; }
        public string caption { get; set; }
    }
    public class TelegramResult
    {
        public int update_id { get; set; }
        public TelegramMessage message { get; set; }
    }
    public class RootTelegram
    {
        public bool ok { get; set; }
        public List<TelegramResult> result { get; set; }
    }
    public class TelegramFileResult
    {
        public string file_id { get; set; }
        public string file_unique_id { get; set; }
        public int file_size { get; set; }
        public string file_path { get; set; }
    }

    public class RootTelegramFile
    {
        public bool ok { get; set; }
        public TelegramFileResult result { get; set; }
    }
}
