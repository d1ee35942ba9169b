// Stand-in for the Firebase Realtime Database (Firebase.Database), a server that can't be had here:
// a small working replacement holding one JSON tree for the whole process, kept in
// database.json. It follows two of Firebase's rules: null values are not stored and emptied nodes
// vanish; an object whose keys are whole numbers, more than half of 0..max present, reads back as
// an array.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        public static FirebaseDatabase DefaultInstance { get; } = new FirebaseDatabase();

        public DatabaseReference RootReference => new DatabaseReference(new string[0]);
    }

    public class DatabaseReference
    {
        internal static readonly List<(string path, EventHandler<ValueChangedEventArgs> handler)> listeners = new List<(string, EventHandler<ValueChangedEventArgs>)>();

        readonly string[] keys;

        internal DatabaseReference(string[] _keys)
        {
            keys = _keys;
        }

        string path => string.Join("/", keys);

        public DatabaseReference Child(string _path) => new DatabaseReference(keys.Concat(_path.Split('/')).ToArray());

        public Task<DataSnapshot> GetValueAsync()
        {
            lock (LocalData.gate)
            {
                return Task.FromResult(new DataSnapshot(ReadForm(At(LocalData.database, keys))));
            }
        }

        public Task SetValueAsync(object _value) => Write(_value == null ? null : JToken.FromObject(_value));

        public Task SetRawJsonValueAsync(string _json) => Write(JToken.Parse(_json));

        public Task RemoveValueAsync() => Write(null);

        /// <summary>
        /// Hands the value here to the function and writes the value it leaves, with no other write
        /// between the two.
        /// </summary>
        public Task<DataSnapshot> RunTransaction(Func<MutableData, TransactionResult> _transaction)
        {
            lock (LocalData.gate)
            {
                MutableData data = _transaction(new MutableData { Value = Plain(ReadForm(At(LocalData.database, keys))) }).data;
                SetValueAsync(data.Value);
                return GetValueAsync();
            }
        }

        /// <summary>
        /// Raised once on subscribing, then after each write that changes the value here; handlers
        /// run on the frame loop.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            add
            {
                lock (LocalData.gate)
                {
                    listeners.Add((path, value));
                    Raise(value, At(LocalData.database, keys));
                }
            }
            remove
            {
                lock (LocalData.gate)
                {
                    listeners.Remove((path, value));
                }
            }
        }

        Task Write(JToken _value)
        {
            lock (LocalData.gate)
            {
                JObject before = (JObject)LocalData.database.DeepClone();
                JToken value = Stored(_value);
                if (keys.Length == 0)
                {
                    LocalData.database = value as JObject ?? new JObject();
                }
                else
                {
                    JObject parent = LocalData.database;
                    List<JObject> parents = new List<JObject> { parent };
                    foreach (string key in keys.Take(keys.Length - 1))
                    {
                        if (!(parent[key] is JObject next))
                        {
                            parent[key] = next = new JObject();
                        }
                        parents.Add(parent = next);
                    }
                    if (value == null)
                    {
                        parent.Remove(keys[^1]);
                    }
                    else
                    {
                        parent[keys[^1]] = value;
                    }
                    for (int i = parents.Count - 1; i > 0 && !parents[i].HasValues; i--)
                    {
                        parents[i - 1].Remove(keys[i - 1]);
                    }
                }
                LocalData.Save("database.json", LocalData.database);

                foreach (var listener in listeners.ToList())
                {
                    string[] at = listener.path.Length == 0 ? new string[0] : listener.path.Split('/');
                    JToken now = At(LocalData.database, at);
                    if (!JToken.DeepEquals(At(before, at), now))
                    {
                        Raise(listener.handler, now);
                    }
                }
            }
            return Task.CompletedTask;
        }

        void Raise(EventHandler<ValueChangedEventArgs> _handler, JToken _value)
        {
            ValueChangedEventArgs args = new ValueChangedEventArgs(new DataSnapshot(ReadForm(_value)));
            FrameLoop.Post(() => _handler(this, args));
        }

        static JToken At(JToken _root, IEnumerable<string> _keys)
        {
            foreach (string key in _keys)
            {
                _root = (_root as JObject)?[key];
            }
            return _root;
        }

        /// <summary>
        /// A value as the SDK hands it to a transaction: lists, dictionaries and plain values.
        /// </summary>
        static object Plain(JToken _value)
        {
            return _value is JArray array ? array.Select(Plain).ToList()
                : _value is JObject node ? node.Properties().ToDictionary(x => x.Name, x => Plain(x.Value))
                : (_value as JValue)?.Value;
        }

        /// <summary>
        /// What the database keeps: arrays become objects keyed by index, nulls and empty nodes go.
        /// </summary>
        static JToken Stored(JToken _value)
        {
            if (_value is JArray array)
            {
                _value = new JObject(array.Select((x, i) => new JProperty(i.ToString(), x)));
            }
            if (_value is JObject node)
            {
                JObject stored = new JObject();
                foreach (JProperty property in node.Properties())
                {
                    JToken child = Stored(property.Value);
                    if (child != null)
                    {
                        stored[property.Name] = child;
                    }
                }
                return stored.HasValues ? stored : null;
            }
            return _value == null || _value.Type == JTokenType.Null ? null : _value.DeepClone();
        }

        /// <summary>
        /// What a read gives: an object keyed 0, 1, 2 … with more than half of 0..max present is an
        /// array.
        /// </summary>
        static JToken ReadForm(JToken _value)
        {
            if (!(_value is JObject node))
            {
                return _value?.DeepClone();
            }
            List<string> names = node.Properties().Select(x => x.Name).ToList();
            if (names.Count > 0 && names.All(x => x.Length < 9 && x.All(char.IsAsciiDigit) && (x == "0" || x[0] != '0')))
            {
                int max = names.Max(int.Parse);
                if (names.Count * 2 > max + 1)
                {
                    return new JArray(Enumerable.Range(0, max + 1).Select(i => node[i.ToString()] is JToken x ? ReadForm(x) : JValue.CreateNull()));
                }
            }
            return new JObject(node.Properties().Select(x => new JProperty(x.Name, ReadForm(x.Value))));
        }
    }

    public class DataSnapshot
    {
        readonly JToken value;

        internal DataSnapshot(JToken _value)
        {
            value = _value;
        }

        /// <summary>
        /// Null where nothing is stored.
        /// </summary>
        public object Value => value is JValue leaf ? leaf.Value : value;

        public string GetRawJsonValue() => value?.ToString(Formatting.None);
    }

    public class MutableData
    {
        public object Value { get; set; }
    }

    public class TransactionResult
    {
        internal MutableData data;

        public static TransactionResult Success(MutableData _data) => new TransactionResult { data = _data };
    }

    public class ValueChangedEventArgs : EventArgs
    {
        internal ValueChangedEventArgs(DataSnapshot _snapshot)
        {
            Snapshot = _snapshot;
        }

        public DataSnapshot Snapshot { get; }
        public DatabaseError DatabaseError { get; }
    }

    public class DatabaseError
    {
        public string Message { get; }
    }
}
