/*
 * The shape a switch response is deserialized into: a code, a message, and the OperationConfig
 * list.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.FeatureSwitches
{
    class ConfigResponseData
    {
        
        public string code { get; set; }
        public string msg { get; set; }
        
        public List<OperationConfig> data { get; set; }
    }
}
