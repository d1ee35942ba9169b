// Stand-in for Cloud Firestore (Firebase.Firestore), a server that can't be had here: a small
// working replacement keeping collections of documents in firestore.json. A document stores the
// [FirestoreProperty] properties of what is set; ConvertTo fills them back, and the
// [FirestoreDocumentId] property with the document's id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FirestoreDataAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FirestorePropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FirestoreDocumentIdAttribute : Attribute
    {
    }

    public class FirebaseFirestore
    {
        public static FirebaseFirestore DefaultInstance { get; } = new FirebaseFirestore();

        public CollectionReference Collection(string _name) => new CollectionReference(_name);
    }

    public class CollectionReference
    {
        readonly string name;

        internal CollectionReference(string _name)
        {
            name = _name;
        }

        public Task<QuerySnapshot> GetSnapshotAsync()
        {
            lock (LocalData.gate)
            {
                List<DocumentSnapshot> documents = ((LocalData.firestore[name] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    .Select(x => new DocumentSnapshot(new DocumentReference(name, x.Name), (JObject)x.Value.DeepClone())).ToList();
                return Task.FromResult(new QuerySnapshot(documents));
            }
        }

        /// <summary>
        /// A new document reference with a fresh id; nothing is stored until it is set.
        /// </summary>
        public DocumentReference Document() => new DocumentReference(name, Guid.NewGuid().ToString("N").Substring(0, 20));
    }

    public class DocumentReference
    {
        readonly string collection;

        internal DocumentReference(string _collection, string _id)
        {
            collection = _collection;
            Id = _id;
        }

        public string Id { get; }

        /// <summary>
        /// Unlike real Firestore, whose tasks complete once the write is done, this stub writes at
        /// once and returns an already completed task.
        /// </summary>
        public Task SetAsync(object _data)
        {
            // Only [FirestoreProperty] properties are stored, under their C# names. A null
            // property is stored as an empty string, whereas Firestore stores null.
            JObject document = new JObject(_data.GetType().GetProperties()
                .Where(x => x.IsDefined(typeof(FirestorePropertyAttribute)))
                .Select(x => new JProperty(x.Name, JToken.FromObject(x.GetValue(_data) ?? ""))));
            lock (LocalData.gate)
            {
                if (!(LocalData.firestore[collection] is JObject documents))
                {
                    LocalData.firestore[collection] = documents = new JObject();
                }
                documents[Id] = document;
                LocalData.Save("firestore.json", LocalData.firestore);
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync()
        {
            lock (LocalData.gate)
            {
                (LocalData.firestore[collection] as JObject)?.Remove(Id);
                LocalData.Save("firestore.json", LocalData.firestore);
            }
            return Task.CompletedTask;
        }
    }

    public class QuerySnapshot
    {
        internal QuerySnapshot(List<DocumentSnapshot> _documents)
        {
            Documents = _documents;
        }

        public IEnumerable<DocumentSnapshot> Documents { get; }
        public int Count => Documents.Count();
    }

    public class DocumentSnapshot
    {
        readonly JObject data;

        internal DocumentSnapshot(DocumentReference _reference, JObject _data)
        {
            Reference = _reference;
            data = _data;
        }

        public DocumentReference Reference { get; }
        public string Id => Reference.Id;

        public T ConvertTo<T>() where T : new()
        {
            T converted = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                if (property.IsDefined(typeof(FirestoreDocumentIdAttribute)))
                {
                    property.SetValue(converted, Id);
                }
                else if (property.IsDefined(typeof(FirestorePropertyAttribute)) && data[property.Name] is JToken value)
                {
                    property.SetValue(converted, value.ToObject(property.PropertyType));
                }
            }
            return converted;
        }
    }
}
