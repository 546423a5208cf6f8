/*
 * Error event data that carries the reporting object's type name and a message. ToString
 * serializes it to JSON under the keys component and msg. The message-only constructor passes a
 * new SystemException to the base.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalValLib
{

    public class CalValErrorEventArgs : ErrorEventArgs
    {
        [JsonPropertyName("component")]
        public string Component { get; set; }
        [JsonPropertyName("msg")]
        public string Msg { get; set; }

        public CalValErrorEventArgs(object o, string msg, Exception e) : base(e) {
            Component = o.GetType().ToString();
            Msg = msg;
        }

        public CalValErrorEventArgs(object o, string msg) : base(new SystemException()) {
            Component = o.GetType().ToString();
            Msg = msg;
        }

        public override string ToString()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
    }
}
