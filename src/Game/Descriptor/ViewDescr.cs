/*
 * Interface descriptor that adds the path of the zoom level settings.
 */
using System;
using Lib.Engine.Descriptor;
using UnityEngine;

namespace Game.Descriptor
{
    public class ViewDescr : InterfaceDescr
    {
        public String ZoomLevelSettingsPath;

    }
}
