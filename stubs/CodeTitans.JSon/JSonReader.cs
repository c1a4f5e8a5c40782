// Stand-in for the third-party CodeTitans.JSon library, which no registry serves.
// Only the members BrilaLix calls; the parsing itself is handed to Newtonsoft.Json.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        IJSonObject this[string name] { get; }
        string StringValue { get; }
        bool BooleanValue { get; }
        IEnumerable<KeyValuePair<string, IJSonObject>> ObjectItems { get; }
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string text)
        {
            return new JSonObject(JToken.Parse(text));
        }

        private class JSonObject : IJSonObject
        {
            private readonly JToken mToken;

            public JSonObject(JToken token)
            {
                mToken = token;
            }

            public IJSonObject this[string name]
            {
                get { return new JSonObject(((JObject)mToken)[name] ?? throw new KeyNotFoundException(name)); }
            }

            public string StringValue
            {
                get { return mToken.Value<string>(); }
            }

            public bool BooleanValue
            {
                get { return mToken.Value<bool>(); }
            }

            public IEnumerable<KeyValuePair<string, IJSonObject>> ObjectItems
            {
                get { return ((JObject)mToken).Properties().Select(p => new KeyValuePair<string, IJSonObject>(p.Name, new JSonObject(p.Value))).ToList(); }
            }

            public override string ToString()
            {
                return mToken.Type == JTokenType.String ? (string)mToken : mToken.ToString(Newtonsoft.Json.Formatting.None);
            }
        }
    }
}
