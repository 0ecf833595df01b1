/*
 * Holds a list of text replacements, each with an index, a start position, an end position and a
 * replacement string. ToString prints all four values on one line.
 */
using System;
using System.Collections.Generic;

namespace Ralmevik.Core.Entities
{
    public class ReplaceTextInfoData
    {
        public List<ReplaceTextInfo> Data { get; set; }
    }

    public class ReplaceTextInfo
    {
        public int Index { get; set; }

        public int StartPos { get; set; }

        public int EndPos { get; set; }

        public string Replacement { get; set; }
        public override string ToString()
        {
            return $"Index: {Index}, StartPos: {StartPos}, EndPos: {EndPos}, Replacement: {Replacement}";
        }
    }
}
