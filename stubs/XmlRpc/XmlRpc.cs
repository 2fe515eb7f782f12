// Stand-in for the XML-RPC.NET library (CookComputing.XmlRpc), which no package registry serves.
// It holds only the members that the TestClient and the collector call: a client proxy generated
// for an interface, and a listener service that dispatches a methodCall to the derived class.
// It speaks standard XML-RPC for string, int (i4 and int), boolean, arrays and void.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; private set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class XmlRpcParameterAttribute : Attribute
    {
        public string Description { get; set; }
    }

    public interface IXmlRpcProxy
    {
        string Url { get; set; }
    }

    /// <summary>An XML-RPC fault; Message is the fault string.</summary>
    [Serializable]
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString) : base(faultString) { FaultCode = faultCode; }
        public int FaultCode { get; private set; }
    }

    public static class XmlRpcProxyGen
    {
        public static T Create<T>()
        {
            return (T)new ClientProxy(typeof(T)).GetTransparentProxy();
        }

        private class ClientProxy : RealProxy
        {
            private string url;

            public ClientProxy(Type type) : base(type) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                object result = null;
                try
                {
                    if (method.Name == "set_Url") url = (string)call.Args[0];
                    else if (method.Name == "get_Url") result = url;
                    else result = Call(method, call.Args);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            private object Call(MethodInfo method, object[] args)
            {
                var name = method.GetCustomAttribute<XmlRpcMethodAttribute>().Method;
                var request = new XElement("methodCall", new XElement("methodName", name),
                    new XElement("params", args.Select(a => new XElement("param", XmlRpcValue.Write(a)))));
                var uri = new Uri(url);
                byte[] body = Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting));
                byte[] head = Encoding.ASCII.GetBytes("POST " + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + uri.Authority +
                    "\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\n\r\n");
                var received = new MemoryStream();
                // The call is sent as HTTP/1.0 over a plain TcpClient, so an https Url travels
                // unencrypted here, unlike XML-RPC.NET, which sends its calls through
                // HttpWebRequest.
                using (var client = new TcpClient(uri.Host, uri.Port))
                using (var stream = client.GetStream())
                {
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                    stream.CopyTo(received);
                }
                string reply = Encoding.UTF8.GetString(received.ToArray());
                string status = reply.Split('\r', '\n')[0];
                if (status.Split(' ').ElementAtOrDefault(1) != "200")
                    throw new WebException(status);
                var response = XElement.Parse(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
                var fault = response.Element("fault");
                if (fault != null)
                {
                    var members = fault.Element("value").Element("struct").Elements("member")
                        .ToDictionary(m => (string)m.Element("name"), m => XmlRpcValue.Read(m.Element("value")));
                    throw new XmlRpcFaultException(Convert.ToInt32(members["faultCode"]), (string)members["faultString"]);
                }
                if (method.ReturnType == typeof(void)) return null;
                var value = response.Element("params").Element("param").Element("value");
                return XmlRpcValue.ChangeType(XmlRpcValue.Read(value), method.ReturnType);
            }
        }
    }

    /// <summary>
    /// Serves XML-RPC calls: each methodCall runs the method of the derived class that implements
    /// the interface method whose XmlRpcMethod attribute carries the called name.
    /// </summary>
    public abstract class XmlRpcListenerService
    {
        public virtual void ProcessRequest(HttpListenerContext context)
        {
            XElement response;
            try
            {
                var call = XElement.Load(context.Request.InputStream);
                var name = (string)call.Element("methodName");
                var method = FindMethod(name);
                if (method == null)
                    throw new XmlRpcFaultException(-32601, "Method '" + name + "' not found.");
                var values = call.Element("params") == null ? new XElement[0]
                    : call.Element("params").Elements("param").Select(p => p.Element("value")).ToArray();
                var parameters = method.GetParameters();
                if (values.Length != parameters.Length)
                    throw new XmlRpcFaultException(-32602, "Method '" + name + "' takes " + parameters.Length + " parameters.");
                var args = parameters.Select((p, i) => XmlRpcValue.ChangeType(XmlRpcValue.Read(values[i]), p.ParameterType)).ToArray();
                object result;
                try
                {
                    result = method.Invoke(this, args);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
                response = new XElement("methodResponse", new XElement("params", new XElement("param",
                    method.ReturnType == typeof(void) ? new XElement("value") : XmlRpcValue.Write(result))));
            }
            catch (Exception ex)
            {
                var fault = ex as XmlRpcFaultException;
                response = new XElement("methodResponse", new XElement("fault", new XElement("value", new XElement("struct",
                    new XElement("member", new XElement("name", "faultCode"), XmlRpcValue.Write(fault != null ? fault.FaultCode : 0)),
                    new XElement("member", new XElement("name", "faultString"), XmlRpcValue.Write(ex.Message))))));
            }
            byte[] body = Encoding.UTF8.GetBytes(new XDeclaration("1.0", "utf-8", null) + response.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }

        private MethodInfo FindMethod(string name)
        {
            foreach (var type in GetType().GetInterfaces())
            {
                var method = type.GetMethods().FirstOrDefault(m => m.GetCustomAttribute<XmlRpcMethodAttribute>()?.Method == name);
                if (method != null)
                {
                    var map = GetType().GetInterfaceMap(type);
                    return map.TargetMethods[Array.IndexOf(map.InterfaceMethods, method)];
                }
            }
            return null;
        }
    }

    internal static class XmlRpcValue
    {
        public static XElement Write(object value)
        {
            if (value is int) return new XElement("value", new XElement("i4", value));
            if (value is bool) return new XElement("value", new XElement("boolean", (bool)value ? "1" : "0"));
            var array = value as Array;
            if (array != null)
                return new XElement("value", new XElement("array", new XElement("data", array.Cast<object>().Select(Write))));
            // Any other type, such as a double or a DateTime, is written here as a string, and
            // null as an empty string, unlike XML-RPC.NET, which writes double and
            // dateTime.iso8601 values and rejects a null argument.
            return new XElement("value", new XElement("string", value == null ? string.Empty : value.ToString()));
        }

        public static object Read(XElement value)
        {
            var typed = value.Elements().FirstOrDefault();
            if (typed == null) return value.Value;
            switch (typed.Name.LocalName)
            {
                case "i4":
                case "int":
                    return int.Parse(typed.Value.Trim());
                case "boolean":
                    return typed.Value.Trim() == "1";
                case "array":
                    return typed.Element("data").Elements("value").Select(Read).ToArray();
                default:
                    // Other types, such as double, dateTime.iso8601, base64 or struct, come back
                    // here as their element text, not as the typed values XML-RPC.NET returns.
                    return typed.Value;
            }
        }

        public static object ChangeType(object value, Type type)
        {
            if (type.IsArray)
            {
                var items = (object[])value;
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(ChangeType(items[i], type.GetElementType()), i);
                return array;
            }
            // Convert.ChangeType converts loosely, so a string "5" sent for an int parameter
            // becomes 5 here, where XML-RPC.NET reports a type mismatch.
            return Convert.ChangeType(value, type);
        }
    }
}
