// Stand-in for the maker's dialog and session server: one answers file, its path from
// TORMERA_SERVER_ANSWERS (default: server-answers.txt beside the program). No file: the server
// cannot be reached. Lines, fields split by '|' (see server-answers.txt):
//   buynow=state|caption|tooltip      update=visible|caption|tooltip
//   item=uid|text|bold or plain|action   bubble=uid|caption|text|timeout|source
namespace Dialog_API
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using ManagedInterfaces;

    internal class ServerAnswers
    {
        public class Item
        {
            public string Uid;
            public string Text;
            public bool IsBold;
            public string Action;
        }

        public class Bubble
        {
            public string Uid;
            public string Caption;
            public string Text;
            public int Timeout;
            public string Source;
        }

        public EnumBuyNowButtonStateType BuyNowState = EnumBuyNowButtonStateType.buynowDisabled;
        public string BuyNowCaption;
        public string BuyNowTooltip;
        public bool UpdateVisible;
        public string UpdateCaption;
        public string UpdateTooltip;
        public List<Item> Items = new List<Item>();
        public Bubble ShownBubble;

        public static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("TORMERA_SERVER_ANSWERS") ??
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-answers.txt");
            }
        }

        /// <summary>
        /// The answers, or null when the server cannot be reached.
        /// </summary>
        public static ServerAnswers Read()
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(FilePath);
            }
            catch (IOException)
            {
                return null;
            }

            var answers = new ServerAnswers();
            foreach (string line in lines)
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0)
                {
                    continue;
                }
                string[] f = (line.Substring(split + 1) + "||||").Split('|');
                switch (line.Substring(0, split).Trim())
                {
                    case "buynow":
                        answers.BuyNowState = (EnumBuyNowButtonStateType)Enum.Parse(typeof(EnumBuyNowButtonStateType), f[0]);
                        answers.BuyNowCaption = f[1];
                        answers.BuyNowTooltip = f[2];
                        break;
                    case "update":
                        answers.UpdateVisible = f[0] == "true";
                        answers.UpdateCaption = f[1];
                        answers.UpdateTooltip = f[2];
                        break;
                    case "item":
                        answers.Items.Add(new Item { Uid = f[0], Text = f[1], IsBold = f[2] == "bold", Action = f[3] });
                        break;
                    case "bubble":
                        int timeout;
                        int.TryParse(f[3], out timeout);
                        answers.ShownBubble = new Bubble { Uid = f[0], Caption = f[1], Text = f[2], Timeout = timeout, Source = f[4] };
                        break;
                }
            }
            return answers;
        }
    }
}
