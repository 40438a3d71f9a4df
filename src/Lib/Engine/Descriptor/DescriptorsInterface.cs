/*
 * Holds interface descriptors as trees of child descriptors and loads those children from JSON.
 * Serialize and CreateEntity walk the Children array in order, and CreateEntity attaches each
 * child's entity to the entity built by the base class. InterfaceChildJsonConverter fills Children
 * by reading each array element's first property. A "Class" element is rewound and handed whole to
 * DescrManager, whose callback appends the loaded descriptor. A "Url" element becomes a UrlDescr
 * that is listed at once; a later callback sets its Descr, and its Data is read inline.
 */
#region

using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

#endregion

#pragma warning disable 618

namespace Lib.Engine.Descriptor {
    [Serializable]
    public class InterfaceDescr : EntityDescr {
        /// <summary>
        /// The converter expects each array element to start with a Class or Url property.
        /// </summary>
        [JsonConverter(typeof(InterfaceChildJsonConverter))]
        public IEntityDesc[] Children;

        public class UrlDescr : ISerializable, IEntityDesc {
            /// <summary>
            /// Per-link values that CreateEntity passes to the created entity through InitData.
            /// </summary>
            public struct DataInfo : ISerializable {
                public string Area;
                public string Value;
                public string Id;
                public string Context;
                [DefaultValue(-1)]
                public int Order;
                public string NoEvents;

                /// <summary>
                /// Each field is reassigned from the serializer's result, in this fixed order.
                /// </summary>
                public void Serialize(ISerializer serializer) {
                    Area = serializer.SerializeString(Area);
                    Value = serializer.SerializeString(Value);
                    Id = serializer.SerializeString(Id);
                    Context = serializer.SerializeString(Context);
                    Order = serializer.SerializeInt(Order);
                    NoEvents = serializer.SerializeString(NoEvents);
                }
            }

            public InterfaceDescr Descr;
            public DataInfo Data;

            /// <summary>
            /// Needs Descr to be set, which the converter's OnChildLoad does once the linked
            /// descriptor has loaded.
            /// </summary>
            public virtual Entity.Entity CreateEntity() {
                var e = Descr.CreateEntity();
                e.InitData(Data);
                return e;
            }

            /// <summary>
            /// Only Data is serialized; Descr is not part of it and is linked again by the loader.
            /// </summary>
            public virtual void Serialize(ISerializer serializer) { Data.Serialize(serializer); }
        }

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            // The array is copied into a list for SerializeList and converted back afterwards; a
            // null array stays null.
            var children = Children == null ? null : new List<IEntityDesc>(Children);
            var r = serializer.SerializeList(children);
            Children = r == null ? null : r.ToArray();
        }

        /// <summary>
        /// Children are created in array order, and each is added to the entity returned by the
        /// base class.
        /// </summary>
        public override Entity.Entity CreateEntity() {
            var e = base.CreateEntity();

            if (Children != null) {
                for (var i = 0; i < Children.Length; i++) {
                    var c = Children[i].CreateEntity();
                    e.AddChild(c);
                }
            }

            return e;
        }
    }

    internal class InterfaceChildJsonConverter : JsonConverter {
        private static Logger log = Log.GetLoggerForClass(typeof(InterfaceChildJsonConverter));

        public override bool CanConvert(Type objectType) {
            return true;
        }

        public override bool CanRead { get { return true; } }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            var list = new List<IEntityDesc>();

            // The cast means this converter works only with a DescriptorJsonTextReader, which
            // provides snapshots and Url.
            var rd = (DescriptorJsonTextReader)reader;
            // Reads one element per pass until the closing EndArray; the opening StartArray token
            // is skipped.
            while (true) {
                rd.Read();
                if (rd.TokenType == JsonToken.EndArray) {
                    break;
                } else if (rd.TokenType == JsonToken.StartArray) {
                    continue;
                }                    

                // The snapshot marks the start of the element, so the Class branch can rewind and
                // let the loader parse the whole object.
                var ss = rd.GetSnapshot();
                reader.Read(); // prop name
                // A missing name becomes the string "null", which matches neither branch.
                var prop = reader.Value != null ? reader.Value.ToString() : "null"; //"Type" | "Class" | "Url" | other
                reader.Read(); // prop
                var value = reader.Value != null ? reader.Value.ToString() : "null";
                if (prop == "Class") {
                    rd.SetSnapshot(ss);
                    Singleton<DescrManager>.Inst.LoadChild(value, rd, serializer,
                                                           Call<Descr>.Make<List<IEntityDesc>>(OnChildLoad,
                                                                                               list));
                    continue;
                } else if (prop == "Url") {
                    // no type serialization for this type [InterfaceDescItem]
                    var ud = new InterfaceDescr.UrlDescr();
                    // The UrlDescr is added before loading so that its place in the list is fixed
                    // even though Descr is filled in later by the callback.
                    list.Add(ud);
                    Singleton<DescrManager>.Inst.LoadChild(rd.Url, value,
                                                           Call<Descr>.Make<InterfaceDescr.UrlDescr>(OnChildLoad,
                                                                                                     ud));
                    // the data clause is read explicitly
                    rd.Read(); // {
                    // Walks the rest of the Url object: Data is deserialized into ud.Data, and
                    // nested values of other properties are skipped.
                    while (rd.TokenType != JsonToken.EndObject) {
                        var k = reader.Value != null ? reader.Value.ToString() : null;
                        if (rd.TokenType == JsonToken.PropertyName && k == "Data") {
                            rd.Read(); // {
                            ud.Data = (InterfaceDescr.UrlDescr.DataInfo)serializer.Deserialize(reader, typeof(InterfaceDescr.UrlDescr.DataInfo));
                            rd.Read(); // }
                            continue;
                        }
                        if (rd.TokenType == JsonToken.StartObject || rd.TokenType == JsonToken.StartArray) {
                            rd.Skip();
                        }
                        rd.Read();
                    }
                    continue;
                } else {
                    // An element with neither property is logged, and nothing is added for it.
                    log.Error("class/url property missing. File: ", rd.Url);
                }
            }

            return list.ToArray();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }

        /// <summary>
        /// The Call.Make type argument picks between the two OnChildLoad overloads: this one links
        /// a Url child, the next appends a Class child.
        /// </summary>
        public void OnChildLoad(Descr d, InterfaceDescr.UrlDescr ud) {
            ud.Descr = (InterfaceDescr)d;
        }

        public void OnChildLoad(Descr d, List<IEntityDesc> list) {
            list.Add((IEntityDesc)d);
        }
    }
}
