// Replacement for the maker's Tools library (not served by any registry): extension methods.
using Newtonsoft.Json.Linq;

namespace Tools
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Json文本转为JObject
        /// </summary>
        public static JObject JsonToJObject(this string strJson)
        {
            return JObject.Parse(strJson);
        }

        /// <summary>
        /// 对象节点，缺少或不是对象时为null
        /// </summary>
        public static JObject ToJObject(this JToken jtToken)
        {
            return jtToken as JObject;
        }

        /// <summary>
        /// 文本，null时为空
        /// </summary>
        public static string ValueOrDefault(this string strValue)
        {
            return strValue ?? string.Empty;
        }

        /// <summary>
        /// 添加消息类型（按名称）
        /// </summary>
        public static void Add(this JObject joObject, string strName, TcpMessageType type)
        {
            joObject.Add(strName, type.ToString());
        }
    }
}
