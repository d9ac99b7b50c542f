/*
 * Two small helpers: a key/value holder that splits a quoted "key=value" string, and a table of
 * lock objects keyed by name.
 */
using System.Collections.Concurrent;

public class KeyValuePair
{
    public string Key;
    public string Value;

    public KeyValuePair()
    {
        Key = "";
        Value = "";
    }

    /// <summary>
    /// Strips all double quotes, then splits at the first '=': '"a"="b=c"' gives Key a and Value
    /// b=c, '=x' gives an empty Key, and 'a=' an empty Value. With no '=' or a lone '=', it returns
    /// false and leaves Key and Value unchanged.
    /// </summary>
    public bool Parse(string s)
    {
        bool bRet = true;
        string unquoted = s.Replace("\"", "");
        int idx = unquoted.IndexOf("=");
        if (idx == 0 && unquoted.Length > 1)
        {
            Key = "";
            Value = unquoted.Substring(1, unquoted.Length - 1);
        }
        else if (idx > 0 && idx < (unquoted.Length - 1))
        {
            Key = unquoted.Substring(0, idx);
            Value = unquoted.Substring(idx + 1, unquoted.Length - (idx + 1));
        }
        else if (idx > 0 && idx == (unquoted.Length - 1))
        {
            Key = unquoted.Substring(0, idx);
            Value = "";
        }
        else
        {
            bRet = false;
        }
        return bRet;
    }
}

public class NamedMonitor
{
    private readonly ConcurrentDictionary<string, object> _dictionary = new ConcurrentDictionary<string, object>();

    public object this[string name]
    {
        // Returns the same object for the same name on every call, so it can be used with lock;
        // entries are never removed.
        get { return _dictionary.GetOrAdd(name, _ => new object()); }
    }
}
