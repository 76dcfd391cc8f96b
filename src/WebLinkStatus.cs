/*
 * A plain settable data holder with six properties and no behaviour of its own.
 */
using System;

namespace FTPRush
{
    public class WebLinkStatus
    {
        public bool Enable { get; set; }
        public bool EnableExpire { get; set; }
        public DateTime DateTime { get; set; }
        public string Limit { get; set; }
        public string Pass { get; set; }
        public string Link { get; set; }
    }
}
