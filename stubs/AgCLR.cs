// Stand-in for the AgCLR client-protocol library, which can't be had: a value tree with JSON
// through Newtonsoft.Json, and a loopback socket server through System.Net.Sockets. Only the
// members the tether server calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public enum AgCLRElementType
{
    NIL,
    STRING,
    NUMBER,
    TABLE,
    ARRAY
}

/// <summary>
/// One element of the value tree. Tables keep their keys in insertion order; a number key is
/// stored as its plain text.
/// </summary>
public class AgCLRTE
{
    private AgCLRElementType type = AgCLRElementType.NIL;
    private string stringValue;
    private double numberValue;
    private List<KeyValuePair<string, AgCLRTE>> table;
    private List<AgCLRTE> array;

    public AgCLRTE()
    {
    }

    public AgCLRTE(string value)
    {
        type = AgCLRElementType.STRING;
        stringValue = value;
    }

    public AgCLRTE(double value)
    {
        type = AgCLRElementType.NUMBER;
        numberValue = value;
    }

    public void setAsNil()
    {
        type = AgCLRElementType.NIL;
    }

    public void setAsTable()
    {
        type = AgCLRElementType.TABLE;
        table = new List<KeyValuePair<string, AgCLRTE>>();
    }

    public void setAsArray(AgCLRTEEnumerable elements)
    {
        type = AgCLRElementType.ARRAY;
        array = new List<AgCLRTE>(elements.Elements);
    }

    public void setValueForKey(AgCLRTE key, AgCLRTE value)
    {
        setValueForKey(key.getAsString(), value);
    }

    /// <summary>
    /// An element that is not a table becomes an empty one first; an existing key is replaced.
    /// </summary>
    public void setValueForKey(string key, AgCLRTE value)
    {
        if (type != AgCLRElementType.TABLE)
            setAsTable();
        table.RemoveAll(pair => pair.Key == key);
        table.Add(new KeyValuePair<string, AgCLRTE>(key, value));
    }

    /// <summary>
    /// Null when this is not a table or the key is absent.
    /// </summary>
    public AgCLRTE elementForKey(string key)
    {
        if (type == AgCLRElementType.TABLE)
            foreach (KeyValuePair<string, AgCLRTE> pair in table)
                if (pair.Key == key)
                    return pair.Value;
        return null;
    }

    public AgCLRElementType getElementType()
    {
        return type;
    }

    /// <summary>
    /// A number gives its plain text; anything else but a string gives null.
    /// </summary>
    public string getAsString()
    {
        if (type == AgCLRElementType.NUMBER)
            return numberValue.ToString("R", CultureInfo.InvariantCulture);
        return type == AgCLRElementType.STRING ? stringValue : null;
    }

    public double getAsDouble()
    {
        return type == AgCLRElementType.NUMBER ? numberValue : 0;
    }

    public string toJSON()
    {
        return ToToken(this).ToString(Formatting.None);
    }

    private static JToken ToToken(AgCLRTE element)
    {
        if (element == null)
            return JValue.CreateNull();
        switch (element.type)
        {
            case AgCLRElementType.STRING:
                return new JValue(element.stringValue);
            case AgCLRElementType.NUMBER:
                // Whole numbers are written without a fraction: 7, not 7.0.
                double number = element.numberValue;
                if (Math.Floor(number) == number && Math.Abs(number) < 1e15)
                    return new JValue((long)number);
                return new JValue(number);
            case AgCLRElementType.TABLE:
                JObject tableToken = new JObject();
                foreach (KeyValuePair<string, AgCLRTE> pair in element.table)
                    tableToken[pair.Key] = ToToken(pair.Value);
                return tableToken;
            case AgCLRElementType.ARRAY:
                JArray arrayToken = new JArray();
                foreach (AgCLRTE item in element.array)
                    arrayToken.Add(ToToken(item));
                return arrayToken;
            default:
                return JValue.CreateNull();
        }
    }

    internal static AgCLRTE FromToken(JToken token)
    {
        AgCLRTE element = new AgCLRTE();
        switch (token.Type)
        {
            case JTokenType.Object:
                element.setAsTable();
                foreach (JProperty property in ((JObject)token).Properties())
                    element.setValueForKey(property.Name, FromToken(property.Value));
                break;
            case JTokenType.Array:
                List<AgCLRTE> items = new List<AgCLRTE>();
                foreach (JToken item in (JArray)token)
                    items.Add(FromToken(item));
                element.setAsArray(new AgCLRTEEnumerable(items.ToArray()));
                break;
            case JTokenType.Integer:
            case JTokenType.Float:
                element = new AgCLRTE(token.Value<double>());
                break;
            case JTokenType.Boolean:
                element = new AgCLRTE(token.Value<bool>() ? 1 : 0);
                break;
            case JTokenType.Null:
                break;
            default:
                element = new AgCLRTE(token.ToString());
                break;
        }
        return element;
    }
}

public class AgCLRTEEnumerable
{
    public readonly AgCLRTE[] Elements;

    public AgCLRTEEnumerable(params AgCLRTE[] elements)
    {
        Elements = elements;
    }
}

public class AgCLRTEContext
{
    public AgCLRTEContext(int flags)
    {
    }

    /// <summary>
    /// Null for input that is not JSON.
    /// </summary>
    public AgCLRTE elementFromJSON(string json)
    {
        try
        {
            return AgCLRTE.FromToken(JToken.Parse(json));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Listens on one address and port and serves one client at a time.
/// </summary>
public class AgCLRSocketServer
{
    private readonly TcpListener listener;
    private Socket client;
    private readonly StringBuilder received = new StringBuilder();
    private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
    private readonly object writeLock = new object();

    public AgCLRSocketServer(string host, int port, int backlog, int maxClients)
    {
        listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start(backlog);
    }

    public bool hasClients()
    {
        return client != null;
    }

    public void waitForIndefiniteConnection()
    {
        Accept(listener.AcceptSocket());
    }

    public void waitForConnection(int milliseconds)
    {
        if (listener.Server.Poll(milliseconds * 1000, SelectMode.SelectRead))
            Accept(listener.AcceptSocket());
    }

    private void Accept(Socket socket)
    {
        received.Clear();
        decoder.Reset();
        client = socket;
    }

    /// <summary>
    /// A connection needs no upkeep between reads here.
    /// </summary>
    public void handleConnection(int milliseconds)
    {
    }

    public bool hasPendingConnectionSocket()
    {
        return listener.Pending();
    }

    public void listenWithBacklog(int backlog)
    {
        listener.Start(backlog);
    }

    public void closeConnection()
    {
        Socket socket = client;
        client = null;
        if (socket != null)
            socket.Close();
    }

    /// <summary>
    /// Greater than 0: one whole message is in json. 0: nothing complete yet. Less than 0: the
    /// connection is gone.
    /// </summary>
    public int readJSONData(out string json)
    {
        json = NextMessage();
        if (json != null)
            return json.Length;
        Socket socket = client;
        if (socket == null)
            return -1;
        try
        {
            if (socket.Available == 0)
            {
                if (socket.Poll(0, SelectMode.SelectRead))
                {
                    closeConnection();
                    return -1;
                }
                return 0;
            }
            byte[] bytes = new byte[socket.Available];
            int count = socket.Receive(bytes);
            char[] chars = new char[decoder.GetCharCount(bytes, 0, count)];
            decoder.GetChars(bytes, 0, count, chars, 0);
            received.Append(chars);
        }
        catch (SocketException)
        {
            closeConnection();
            return -1;
        }
        json = NextMessage();
        return json == null ? 0 : json.Length;
    }

    /// <summary>
    /// Takes one top-level object or array off the front of what was received, or, for input that
    /// starts otherwise or breaks off before another object begins, everything up to that '{'.
    /// </summary>
    private string NextMessage()
    {
        string text = received.ToString();
        int start = 0;
        while (start < text.Length && char.IsWhiteSpace(text[start]))
            start++;
        if (start == text.Length)
            return null;
        int end = -1;
        if (text[start] == '{' || text[start] == '[')
        {
            int depth = 0;
            bool inString = false;
            char previous = ' ';
            for (int i = start; i < text.Length && end < 0; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (c == '\\')
                        i++;
                    else if (c == '"')
                        inString = false;
                    continue;
                }
                if (c == '"')
                    inString = true;
                else if ((c == '{' || c == '[') && depth > 0 && ":,[".IndexOf(previous) < 0)
                    end = i; // an object or array where none may stand: the message before it is broken
                else if (c == '{' || c == '[')
                    depth++;
                else if ((c == '}' || c == ']') && --depth == 0)
                    end = i + 1;
                if (!char.IsWhiteSpace(c))
                    previous = c;
            }
            if (end < 0)
                return null;
        }
        else
        {
            end = text.IndexOf('{', start);
            if (end < 0)
                end = text.Length;
        }
        received.Remove(0, end);
        return text.Substring(start, end - start);
    }

    /// <summary>
    /// 0 on success, -1 when the write failed. Writes from several threads go out one at a time.
    /// </summary>
    public int writeData(byte[] bytes, int length)
    {
        lock (writeLock)
        {
            Socket socket = client;
            try
            {
                socket.Send(bytes, 0, length, SocketFlags.None);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }

    public void Close()
    {
        closeConnection();
        listener.Stop();
    }
}
