/*
 * Plain data holders: Rule is one sorting category with its extensions, and Move records one
 * file's source, destination and time.
 */
using System;
using System.Collections.Generic;

namespace WelbeVio
{
    public class Rule
    {
        public string Name = "";
        public string Folder = "";
        public List<string> Exts = new List<string>();
        public bool On = true;
    }

    public class Move
    {
        public DateTime At;
        public string From = "";
        public string To = "";
    }
}
