/*
 * Holds ReadKey's parse of a versioned key file: version, receivers, used flag.
 */
using System;

public partial class FTPData{
    public class KeyInfo
    {
        public uint Version = 0;
        public bool Used = false;
        public string[] Receivers = new string[0];
        public DTime Modified = null;
    }
}
