/*
 * Unity component that stores a serialized list of named Vector3 positions, which the inspector
 * can edit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;




namespace Lib.Engine.Graphics.Components
{
    public class DummyObjects : MonoBehaviour
    {

        [Serializable]
        public struct Dummy
        {
            public string Name;
            public Vector3 Position;
        }

        public List<Dummy> Dummies;
    }

}
