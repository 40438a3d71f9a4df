/*
 * Describes visual-effect objects and the timed events they fire. They can be filled from JSON,
 * with the event lists built by FxEventChildJsonConverter, or from a binary ISerializer. Each
 * Serialize method reads or writes its base class's fields first and then its own, in a fixed
 * order. After loading, FxObjectDescr.AfterLoad stores the URL, sorts events by Time outside play
 * mode, and forwards AfterLoad to every event. The sprite and trail events later resolve their
 * atlas and viewports in their Init methods, which also derive the UV data and random-variation
 * flags. Reset clears that runtime state so Init can build it again.
 */
#region

using System;
using System.Collections.Generic;
using Lib.Core.Converter;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Newtonsoft.Json;
using UnityEngine;
using Fx = Lib.Engine.Graphics.Fx;

#endregion

#pragma warning disable 618

namespace Lib.Engine.Descriptor {
    public class FxObjectDescr : Descr {
        /// <summary>
        /// One keyframe of size, angle and color at a Time. The lowercase w, h, r, g, b and a
        /// properties are aliases for the same fields, so data using the short names fills the same
        /// values.
        /// </summary>
        public class FxObjectKeyframe : ISerializable {
            public float Time;
            public float Width;
            public float Height;
            public float Angle;
            public Color32 Color = Color32Utils.White;
            public float w { get { return Width; } set { Width = value; } }
            public float h { get { return Height; } set { Height = value; } }
            /// <summary>
            /// The value given here is in degrees and is stored in Angle as radians: 180 becomes
            /// about 3.1416. The property has no getter.
            /// </summary>
            public float AngleRad { set { Angle = value*Mathf.Deg2Rad; } }
            public byte r { get { return Color.r; } set { Color.r = value; } }
            public byte g { get { return Color.g; } set { Color.g = value; } }
            public byte b { get { return Color.b; } set { Color.b = value; } }
            public byte a { get { return Color.a; } set { Color.a = value; } }

            /// <summary>
            /// Each field is assigned the serializer's return value, so the order of these calls is
            /// the stream layout and must not change.
            /// </summary>
            public void Serialize(ISerializer serializer) {
                Time = serializer.SerializeFloat(Time);
                Width = serializer.SerializeFloat(Width);
                Height = serializer.SerializeFloat(Height);
                Angle = serializer.SerializeFloat(Angle); // stored in radians
                // Color is a struct field, so each channel is updated in place on this keyframe's
                // own copy.
                Color.r = serializer.SerializeByte(Color.r);
                Color.g = serializer.SerializeByte(Color.g);
                Color.b = serializer.SerializeByte(Color.b);
                Color.a = serializer.SerializeByte(Color.a);
            }
        }

        /// <summary>
        /// Compared in AfterLoad: the value "FxLensFlareDescr" adds the LensFlare flag.
        /// </summary>
        public string Class;
        public float EmissionRate = 1.0f;
        public float EventsTime;

        /// <summary>
        /// The custom converter turns each JSON element into the event subclass named by its "Type"
        /// property.
        /// </summary>
        [JsonConverter(typeof(FxEventChildJsonConverter))]
        public List<FxObjectEventDescr> Events;

        [JsonConverter(typeof(FxEventChildJsonConverter))]
        public List<FxObjectEventDescr> WorldEvents;

        public string Hit;
        public string Miss;
        /// <summary>
        /// Backing value for Curvature. CurvatureHalf and CurvatureQuarter are derived from it but
        /// stay public, so they can also be set on their own.
        /// </summary>
        private float mCurvature;
        public float CurvatureHalf;
        public float CurvatureQuarter;
        public Fx.FxObject.Flag Flags;

        /// <summary>
        /// Setting Curvature also recomputes the derived values: 2.0 gives a half of 1.0 and a
        /// quarter of 0.5.
        /// </summary>
        public float Curvature {
            get { return mCurvature; }
            set {
                mCurvature = value;
                CurvatureHalf = mCurvature*0.5f;
                CurvatureQuarter = CurvatureHalf*0.5f;
            }
        }

        /// <summary>
        /// Holds the parent URL passed to AfterLoad and is null before that call.
        /// </summary>
        public string Url { get { return mUrl; } }

        [JsonConverter(typeof(BoolConverter))]
        public bool ShowWhenParentDead {
            get { return (this.Flags & Fx.FxObject.Flag.ShowWhenParentDead) != 0; }
            set {
                if (value) {
                    this.Flags |= Fx.FxObject.Flag.ShowWhenParentDead;
                } else {
                    this.Flags &= ~Fx.FxObject.Flag.ShowWhenParentDead;
                }
            }
        }

        protected string mUrl;

        /// <summary>
        /// Base fields come first, then the fields below in this exact order, which is the binary
        /// layout.
        /// </summary>
        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Class = serializer.SerializeString(Class);
            EventsTime = serializer.SerializeFloat(EventsTime);
            Events = serializer.SerializeList(Events);
            WorldEvents = serializer.SerializeList(WorldEvents);
            Hit = serializer.SerializeString(Hit);
            Miss = serializer.SerializeString(Miss);
            EmissionRate = serializer.SerializeFloat(EmissionRate);
            Curvature = serializer.SerializeFloat(Curvature); // to set semi-curvature and curvature-quarter
            // In the stored stream, the half and quarter values come after Curvature, so they
            // replace whatever the Curvature setter just computed.
            CurvatureHalf = serializer.SerializeFloat(CurvatureHalf);
            CurvatureQuarter = serializer.SerializeFloat(CurvatureQuarter);
            Flags = (Fx.FxObject.Flag)serializer.SerializeInt((int)Flags);
        }

        /// <summary>
        /// Forwards Reset to every event in both lists and skips a list that is null.
        /// </summary>
        public void Reset() {
            if (Events != null) {
                for (var i = 0; i < Events.Count; i++) {
                    Events[i].Reset();
                }
            }
            if (WorldEvents != null) {
                for (var i = 0; i < WorldEvents.Count; i++) {
                    WorldEvents[i].Reset();
                }
            }
        }

        /// <summary>
        /// Must run after deserialization. It records parentUrl as Url, adds the lens-flare flag
        /// when Class matches, orders Events, and then calls AfterLoad on each event so their own
        /// derived data is ready.
        /// </summary>
        public override void AfterLoad(string parentUrl) {
            base.AfterLoad(parentUrl);
            mUrl = parentUrl;
            if (Class == "FxLensFlareDescr") {
                Flags |= Fx.FxObject.Flag.LensFlare;
            }

            if (Events != null) {
                // Only when the application is not playing are events numbered and sorted here. In
                // play mode Events keeps the order it was loaded in.
                if (!Application.isPlaying) {
                    for (var i = 0; i < Events.Count; i++) {
                        var event1 = Events[i];
                        // TrueIndex keeps each event's position before sorting, so file order can
                        // still be recovered afterwards.
                        event1.TrueIndex = i;
                    }
                    // List.Sort is not stable, so events with equal Time may not keep their file
                    // order. TrueIndex still records that order.
                    Events.Sort(delegate(FxObjectEventDescr e1, FxObjectEventDescr e2) { return e1.Time.CompareTo(e2.Time); });
                }
                for (var i = 0; i < Events.Count; i++) {
                    Events[i].AfterLoad(parentUrl);
                }
            }
            if (WorldEvents != null) {
                for (var i = 0; i < WorldEvents.Count; i++) {
                    WorldEvents[i].AfterLoad(parentUrl);
                }
            }
        }

        /// <summary>
        /// Runtime-only sound settings: they are skipped by JSON and are not part of Serialize.
        /// </summary>
        [JsonIgnore] public Audio.SoundInitParams SoundInitParams_Hit;
        [JsonIgnore] public Audio.SoundInitParams SoundInitParams_Ricochet;
        [JsonIgnore] public Audio.SoundInitParams SoundInitParams_Flying;
    }

    /// <summary>
    /// Reads an array of event objects by finding each element's "Type" property, rewinding to the
    /// start of the object, and letting DescrManager build the matching descriptor.
    /// </summary>
    internal class FxEventChildJsonConverter : JsonConverter {

        /// <summary>
        /// Returns true for any type. The converter is only used where the JsonConverter attribute
        /// names it.
        /// </summary>
        public override bool CanConvert(Type objectType) {
            return true;
        }

        public override bool CanRead { get { return true; } }

        /// <summary>
        /// The reader must be a DescriptorJsonTextReader, because the cast throws otherwise and the
        /// snapshot calls depend on it. The result is a new list, and existingValue is ignored.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            var list = new List<FxObjectEventDescr>();

            var rd = (DescriptorJsonTextReader)reader;
            while (true) {
                // Each pass moves to the start of the next element or to EndArray, which ends the
                // list.
                rd.Read();
                if (rd.TokenType == JsonToken.EndArray) break;
                // The snapshot is taken at the start of the object, before any of its properties
                // are consumed.
                var ss = rd.GetSnapshot();
                string prop;
                do {
                    // reader and rd are the same object. Each pass consumes one property name and
                    // its value, so "Type" is found wherever it appears in the object.
                    reader.Read(); // prop name
                    prop = reader.Value == null ? string.Empty : reader.Value.ToString(); //"Type" | "Class" | "Url" | other
                    reader.Read(); // prop
                } while (prop != "Type");
                var value = reader.Value.ToString();
                if (prop == "Type") {
                    // Rewinds to the start of the object so LoadChild can read the whole element,
                    // including the properties skipped while searching.
                    rd.SetSnapshot(ss);
                    // The Type value picks the descriptor to build. The finished child arrives
                    // through OnChildLoad, which appends it to list.
                    Singleton<DescrManager>.Inst.LoadChild(value, rd, serializer,
                                                           Call<Descr>.Make<List<FxObjectEventDescr>>(OnChildLoad,
                                                                                                      list));
                    continue;
                }
            }

            return list;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }

        /// <summary>
        /// The cast throws if the loaded descriptor is not an FxObjectEventDescr.
        /// </summary>
        public void OnChildLoad(Descr d, List<FxObjectEventDescr> list) {
            list.Add((FxObjectEventDescr)d);
        }
    }

    /// <summary>
    /// Base for every timed event. Type names the kind, Time is the key used to sort an object's
    /// Events, and Quality defaults to Low.
    /// </summary>
    public class FxObjectEventDescr : AtlasBaseDescr {
        public enum EventType {
            None = 0,
            Sprite,
            FxObject,
            CameraShake,
            TimeAdjust,
            Trail,
            Swarm
        }

        public EventType Type;
        /// <summary>
        /// Set by FxObjectDescr.AfterLoad to the event's position before sorting. It is a float
        /// even though it holds a whole index.
        /// </summary>
        public float TrueIndex; //after load index
        public float Time;
        public GfxQualitySettings.Level Quality = GfxQualitySettings.Level.Low;

        /// <summary>
        /// The base version does nothing. Subclasses override it to drop state built at run time.
        /// </summary>
        public virtual void Reset() { }

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Type = (EventType)serializer.SerializeInt((int)Type);
            Quality = (GfxQualitySettings.Level)serializer.SerializeInt((int)Quality);
            Time = serializer.SerializeFloat(Time);
        }
    }

    /// <summary>
    /// Camera-shake event. Intensity and Decay follow the base fields in the stream.
    /// </summary>
    public class FxObjectEventDescrCameraShake : FxObjectEventDescr {
        public float Intensity;
        public float Decay;

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Intensity = serializer.SerializeFloat(Intensity);
            Decay = serializer.SerializeFloat(Decay);
        }
    }

    /// <summary>
    /// Event that spawns another effect object, named by FxObjectName. Count, lifetime, radii and
    /// offsets shape how it is spawned.
    /// </summary>
    public class FxObjectEventDescrFxObject : FxObjectEventDescr {
        [Flags]
        public enum Flag {
            None = 0,
            TargetParent = 1,
            TargetRandom = 2,
            TargetFollow = 4, // default
            /// <summary>
            /// The mask covers all three target bits, so the Target setter can clear them together
            /// before setting one.
            /// </summary>
            TargetsMask = TargetParent | TargetRandom | TargetFollow
        }

        public Flag Flags = Flag.TargetFollow;
        public string FxObjectName;
        public float LifeTime = 1.0f; // 1 second
        public float LifeTimeRange;
        public int Count = 1;
        public float TargetRadius = 1.0f;
        public float SourceRadius;
        public float OffsetX;
        public float OffsetY;

        /// <summary>
        /// Alias so data using the name "FxObject" fills FxObjectName.
        /// </summary>
        public string FxObject { get { return FxObjectName; } set { FxObjectName = value; } }

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Flags = (Flag)serializer.SerializeInt((int)Flags);
            FxObjectName = serializer.SerializeString(FxObjectName);
            LifeTime = serializer.SerializeFloat(LifeTime);
            LifeTimeRange = serializer.SerializeFloat(LifeTimeRange);
            Count = serializer.SerializeInt(Count);
            TargetRadius = serializer.SerializeFloat(TargetRadius);
            SourceRadius = serializer.SerializeFloat(SourceRadius);
            OffsetX = serializer.SerializeFloat(OffsetX);
            OffsetY = serializer.SerializeFloat(OffsetY);
        }

        /// <summary>
        /// Clears every target bit and then sets exactly one, chosen by substring. "parent" is
        /// checked before "random", so "random_parent" gives TargetParent, and anything else gives
        /// TargetFollow. A null value throws.
        /// </summary>
        public string Target {
            set {
                Flags &= ~Flag.TargetsMask;
                if (value.IndexOf("parent") >= 0) {
                    Flags |= Flag.TargetParent;
                } else if (value.IndexOf("random") >= 0) {
                    Flags |= Flag.TargetRandom;
                } else {
                    Flags |= Flag.TargetFollow;
                }
            }
        }
    }

    /// <summary>
    /// Sprite event that plays frames cut from an atlas region as a GridX by GridY grid.
    /// InitSpriteAtlasInstance turns the loaded ranges into derived values and flags.
    /// </summary>
    public class FxObjectEventDescrSprite : FxObjectEventDescr {
        [Flags]
        public enum Flag {
            None = 0,
            Once = 1 << 0,
            OnceStay = 1 << 1,
            Loop = 1 << 2,
            RandomOffset = 1 << 3,
            RandomScale = 1 << 4,
            RandomRotation = 1 << 5,
            RandomLifeTime = 1 << 6,
            ShieldEffect = 1 << 7,
            /// <summary>
            /// Reset removes these three flags. RandomOffset and RandomRotation are not in this
            /// mask.
            /// </summary>
            FlagsToClearOnReset = RandomScale | RandomLifeTime | ShieldEffect
        }

        public Flag Flags;
        /// <summary>
        /// GridX and GridY divide the region's UV span and set the frame count, which is GridX
        /// times GridY, doubled when Mirrored.
        /// </summary>
        public int GridX = 1;
        public int GridY = 1;
        public float AnimSpeed = 1.0f;
        public float LifeTime = 1.0f;
        public float LifeTimeRange;
        public float OffsetX;
        public float OffsetY;
        /// <summary>
        /// As loaded, OffsetRangeX and OffsetRangeY hold half-widths. Init moves those into the
        /// Half fields and doubles the originals.
        /// </summary>
        public float OffsetRangeX;
        public float OffsetRangeY;
        public float OffsetRangeHalfX;
        public float OffsetRangeHalfY;

        [JsonProperty]
        [JsonConverter(typeof(FloatConverter))]
        public float ScaleRangeStart = 1.0f;

        [JsonProperty]
        [JsonConverter(typeof(FloatConverter))]
        public float ScaleRange = 1.0f;

        [JsonProperty]
        [JsonConverter(typeof(FloatConverter))]
        public float RotationRange;

        /// <summary>
        /// Derived in Init from RotationRange, in radians when rotation is randomized.
        /// </summary>
        public float RotationRangeHalf;
        public bool Mirrored;
        /// <summary>
        /// Filled by InitSpriteAtlasInstance with one (u0, v0, u1, v1) rectangle per frame.
        /// </summary>
        public Vector4[] UVs;
        public FxObjectDescr.FxObjectKeyframe[] Keyframes;

        /// <summary>
        /// A name containing "add" selects additive blending, and a name containing "shield" adds
        /// ShieldEffect.
        /// </summary>
        [JsonProperty("Viewport")]
        public string ViewportName;

        [JsonIgnore]
        public GfxViewport Viewport;

        [JsonProperty("Viewport1")]
        public string ViewportName1;

        [JsonIgnore]
        public GfxViewport Viewport1;

        [JsonIgnore]
        public Fx.FxSpriteAtlasInstance SpriteAtlasInstance;

        [JsonIgnore]
        public Fx.FxSpriteAtlasInstance SpriteAtlasInstance1;

        /// <summary>
        /// Derived fields such as the Half ranges and UVs are also in the stream, so a stream
        /// written after Init carries the derived values.
        /// </summary>
        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Flags = (Flag)serializer.SerializeInt((int)Flags);
            OffsetX = serializer.SerializeFloat(OffsetX);
            OffsetY = serializer.SerializeFloat(OffsetY);
            OffsetRangeX = serializer.SerializeFloat(OffsetRangeX);
            OffsetRangeY = serializer.SerializeFloat(OffsetRangeY);
            OffsetRangeHalfX = serializer.SerializeFloat(OffsetRangeHalfX);
            OffsetRangeHalfY = serializer.SerializeFloat(OffsetRangeHalfY);
            ScaleRangeStart = serializer.SerializeFloat(ScaleRangeStart);
            ScaleRange = serializer.SerializeFloat(ScaleRange);
            RotationRange = serializer.SerializeFloat(RotationRange);
            RotationRangeHalf = serializer.SerializeFloat(RotationRangeHalf);
            GridX = serializer.SerializeInt(GridX);
            GridY = serializer.SerializeInt(GridY);
            AnimSpeed = serializer.SerializeFloat(AnimSpeed);
            LifeTime = serializer.SerializeFloat(LifeTime);
            LifeTimeRange = serializer.SerializeFloat(LifeTimeRange);
            Mirrored = serializer.SerializeBool(Mirrored);
            UVs = serializer.SerializeArrayOfVector4(UVs);
            Keyframes = serializer.SerializeArrayOfClasses(Keyframes);
            ViewportName = serializer.SerializeString(ViewportName);
            ViewportName1 = serializer.SerializeString(ViewportName1);
        }

        /// <summary>
        /// Adds one playback bit without clearing earlier ones. "loop" is checked first, so
        /// "oncestay_loop" gives Loop, and any value matching neither gives Once.
        /// </summary>
        public string AnimType {
            set {
                if (value.IndexOf("loop") >= 0) {
                    Flags |= Flag.Loop;
                } else if (value.IndexOf("oncestay") >= 0) {
                    Flags |= Flag.OnceStay;
                } else {
                    Flags |= Flag.Once;
                }
            }
        }

        /// <summary>
        /// Removes the derived flags and releases both atlas instances and viewports, so the next
        /// Init resolves them again.
        /// </summary>
        public override void Reset() {
            base.Reset();
            Flags = Flags & ~Flag.FlagsToClearOnReset;
            SpriteAtlasInstance = null;
            Viewport = null;
            SpriteAtlasInstance1 = null;
            Viewport1 = null;
        }

        public override void AfterLoad(string parentUrl) {
            base.AfterLoad(parentUrl);
        }

        /// <summary>
        /// Resolves the atlas and viewports, builds the frame UVs, and converts the loaded ranges
        /// into random-variation flags. The viewport and atlas lookups must succeed before this
        /// runs.
        /// </summary>
        public void InitSpriteAtlasInstance() {
            var ta = Singleton<Gfx>.Inst.FxManager.GetAtlas(AtlasUrl);

            // Reloads the atlas before its region info is read below.
            ta.Reload();
            Viewport = Singleton<Gfx>.Inst.GetViewport(ViewportName);
            // The blend mode is picked by substring: "fx_add" gives Add, and any name without
            // "add" gives Lerp. A null ViewportName throws.
            SpriteAtlasInstance = Viewport.GetFxSpriteAtlasInstance(AtlasUrl, ta,
                                                                    ViewportName.IndexOf("add") >= 0
                                                                        ? Gfx.AlphaBlend.Add
                                                                        : Gfx.AlphaBlend.Lerp);
            // The second viewport is optional. Without it, both slots share the first viewport and
            // instance.
            if (ViewportName1 != null && ViewportName1 != String.Empty) {
                Viewport1 = Singleton<Gfx>.Inst.GetViewport(ViewportName1);
                SpriteAtlasInstance1 = Viewport1.GetFxSpriteAtlasInstance(AtlasUrl, ta,
                                                                          ViewportName1.IndexOf("add") >= 0
                                                                              ? Gfx.AlphaBlend.Add
                                                                              : Gfx.AlphaBlend.Lerp);
            } else {
                Viewport1 = Viewport;
                SpriteAtlasInstance1 = SpriteAtlasInstance;
            }

            if (ViewportName.IndexOf("shield") >= 0) {
                Flags |= Flag.ShieldEffect;
            }

            // Only the first sprite of the AtlasKey region is used. The grid cuts up its UV
            // rectangle.
            var ti = ta.GetInfo(AtlasKey, false);
            var si = ti.GetInfo(0);
            // With Umin 0, Umax 0.5 and GridX 4, uStep is 0.125, so the frame at x=1 spans u from
            // 0.125 to 0.25.
            var uStep = (si.Umax - si.Umin)/GridX;
            var vStep = (si.Vmax - si.Vmin)/GridY;
            var numUVs = GridX*GridY;
            UVs = new Vector4[Mirrored ? numUVs*2 : numUVs];
            var j = 0;
            for (var y = 0; y < GridY; y++) {
                for (var x = 0; x < GridX; x++) {
                    // Frames are stored row by row from y=0, each as (left u, top v, right u,
                    // bottom v).
                    var u = new Vector4(si.Umin + x*uStep, si.Vmin + y*vStep, si.Umin + (x + 1)*uStep, si.Vmin + (y + 1)*vStep);
                    // Every coordinate is kept between 0.000001 and 0.99999.
                    u.x = MathUtils.Clamp(u.x, 0.000001f, 0.99999f);
                    u.y = MathUtils.Clamp(u.y, 0.000001f, 0.99999f);
                    u.z = MathUtils.Clamp(u.z, 0.000001f, 0.99999f);
                    u.w = MathUtils.Clamp(u.w, 0.000001f, 0.99999f);
                    UVs[j++] = u;
                }
            }
            // The second half receives the frames in reverse order with u0 and u1 swapped, which
            // flips them horizontally. With 2 frames, UVs[2] is frame 1 flipped and UVs[3] is
            // frame 0 flipped.
            if (Mirrored) {
                var num = GridX*GridY;
                var k = num;
                for (var i = num - 1; i >= 0; i--) {
                    var u = UVs[i];
                    UVs[k] = new Vector4(u.z, u.y, u.x, u.w);
                    k++;
                }
            }
            // With 8 frames and AnimSpeed 16, LifeTime becomes 0.5. Mirroring doubles the frame
            // count used here.
            if ((Flags & Flag.Once) != 0 && UVs.Length > 1) {
                // adjust time to go through all frames up to the last one held
                LifeTime = UVs.Length/AnimSpeed;
            }

            // ScaleRange becomes the span above the start: a start of 0.8 and a range of 1.2 give
            // a span of 0.4 plus RandomScale. A difference of 0.05 or less leaves both values and
            // the flag unchanged.
            if (ScaleRange - ScaleRangeStart > 0.05f) {
                Flags |= Flag.RandomScale;
                ScaleRange -= ScaleRangeStart;
            }
            if (LifeTimeRange > 0.05f) {
                Flags |= Flag.RandomLifeTime;
            }
            // A loaded value of 3 becomes a half-width of 3 and a full width of 6. Either axis
            // above 0.01 enables RandomOffset.
            OffsetRangeHalfX = OffsetRangeX;
            OffsetRangeX = OffsetRangeHalfX*2;
            if (OffsetRangeHalfX > 0.01f) {
                Flags |= Flag.RandomOffset;
            }
            OffsetRangeHalfY = OffsetRangeY;
            OffsetRangeY = OffsetRangeHalfY*2;
            if (OffsetRangeHalfY > 0.01f) {
                Flags |= Flag.RandomOffset;
            }
            // The magnitude is read in degrees. Above 1 degree, -30 becomes a half of about 0.5236
            // radians and a full range of about 1.0472. Otherwise both values stay in degrees and
            // no rotation flag is set.
            RotationRangeHalf = Math.Abs(RotationRange);
            if (RotationRangeHalf > 1.0f) {
                Flags |= Flag.RandomRotation;
                RotationRangeHalf = MathUtils.ToRadians(RotationRangeHalf);
                RotationRange = RotationRangeHalf*2;
            }
        }
    }

    /// <summary>
    /// Swarm event. Its only own field is Count.
    /// </summary>
    public class FxObjectEventDescrSwarm : FxObjectEventDescr {
        public int Count = 1;

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Count = serializer.SerializeInt(Count);
        }
    }

    /// <summary>
    /// Time-adjust event carrying a new start and end time.
    /// </summary>
    public class FxObjectEventDescrTimeAdjust : FxObjectEventDescr {
        public float NewTimeStart;
        public float NewTimeEnd;

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            NewTimeStart = serializer.SerializeFloat(NewTimeStart);
            NewTimeEnd = serializer.SerializeFloat(NewTimeEnd);
        }
    }

    /// <summary>
    /// Trail event. Viewport handling matches the sprite event, and the UVs are packed for trail
    /// drawing.
    /// </summary>
    public class FxObjectEventDescrTrail : FxObjectEventDescr {
        [JsonProperty("Viewport")]
        public string ViewportName;

        [JsonIgnore]
        public GfxViewport Viewport;

        [JsonProperty("Viewport1")]
        public string ViewportName1;

        [JsonIgnore]
        public GfxViewport Viewport1;

        [JsonIgnore]
        public Fx.FxTrailAtlasInstance TrailAtlasInstance;

        [JsonIgnore]
        public Fx.FxTrailAtlasInstance TrailAtlasInstance1;

        /// <summary>
        /// Both vectors are filled by InitTrailAtlasInstance and are not serialized.
        /// </summary>
        [JsonIgnore]
        public Vector4 UVDataLeft;

        [JsonIgnore]
        public Vector4 UVDataRight;

        public float Width = 1.0f;
        public float FadeInTimeSpeed = 1000;

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            ViewportName = serializer.SerializeString(ViewportName);
            ViewportName1 = serializer.SerializeString(ViewportName1);
            Width = serializer.SerializeFloat(Width);
            FadeInTimeSpeed = serializer.SerializeFloat(FadeInTimeSpeed);
        }

        /// <summary>
        /// Resolves the atlas and viewports in the same way as the sprite event, then packs the
        /// first sprite's UV edges into UVDataLeft and UVDataRight.
        /// </summary>
        public void InitTrailAtlasInstance() {
            var ta = Singleton<Gfx>.Inst.FxManager.GetAtlas(AtlasUrl);

            ta.Reload();
            Viewport = Singleton<Gfx>.Inst.GetViewport(ViewportName);
            TrailAtlasInstance = Viewport.GetFxTrailAtlasInstance(AtlasUrl, ta,
                                                                  ViewportName.IndexOf("add") >= 0
                                                                      ? Gfx.AlphaBlend.Add
                                                                      : Gfx.AlphaBlend.Lerp);
            if (ViewportName1 != null && ViewportName1 != String.Empty) {
                Viewport1 = Singleton<Gfx>.Inst.GetViewport(ViewportName1);
                TrailAtlasInstance1 = Viewport1.GetFxTrailAtlasInstance(AtlasUrl, ta,
                                                                        ViewportName1.IndexOf("add") >= 0
                                                                            ? Gfx.AlphaBlend.Add
                                                                            : Gfx.AlphaBlend.Lerp);
            } else {
                Viewport1 = Viewport;
                TrailAtlasInstance1 = TrailAtlasInstance;
            }

            // The region info comes through the primary instance's TextureAtlas rather than the ta
            // looked up above.
            var ti = TrailAtlasInstance.TextureAtlas.GetInfo(AtlasKey, false);
            var si = ti.GetInfo(0);
            // Each vector holds one v edge (Vmin on the left, Vmax on the right), then the u span,
            // then a fixed 1.5 in w.
            UVDataLeft = new Vector4(si.Vmin, si.Umin, si.Umax, 1.5f);
            UVDataRight = new Vector4(si.Vmax, si.Umin, si.Umax, 1.5f);
        }

        /// <summary>
        /// Drops the primary trail instance and viewport. InitTrailAtlasInstance sets these again,
        /// together with the secondary pair and the UV data.
        /// </summary>
        public override void Reset() {
            base.Reset();
            TrailAtlasInstance = null;
            Viewport = null;
        }
    }
}
