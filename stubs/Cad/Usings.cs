// Stand-in for the CAD host API (nanoCAD / AutoCAD), not the real host: namespaces of each flavour.
#if NANOCAD
global using Teigha.DatabaseServices;
global using Teigha.Geometry;
global using Teigha.GraphicsInterface;
global using Teigha.Colors;
global using HostMgd.ApplicationServices;
global using HostMgd.EditorInput;
global using RX = Teigha.Runtime;
#else
global using Autodesk.AutoCAD.DatabaseServices;
global using Autodesk.AutoCAD.Geometry;
global using Autodesk.AutoCAD.GraphicsInterface;
global using Autodesk.AutoCAD.Colors;
global using Autodesk.AutoCAD.ApplicationServices;
global using Autodesk.AutoCAD.EditorInput;
global using RX = Autodesk.AutoCAD.Runtime;
#endif
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using Exception = System.Exception;

#if NANOCAD
namespace Teigha.GraphicsSystem { internal static class Namespace { } }
#endif
