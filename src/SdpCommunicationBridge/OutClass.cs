/*
 * Plain holder of public fields with no methods; nothing is initialized, so each array and the
 * dictionary start null and the bool starts false.
 */
using System;
using System.Collections.Generic;

namespace SdpCommunicationBridge
{
    public class OutClass
    {
        public string writeData;
        public bool connected;
        public string functionName;
        public UInt32[] readData;
        public string[] readDataString;
        public Dictionary<string, List<string>> spsData;
        
        public string[] devList;
    }

}
