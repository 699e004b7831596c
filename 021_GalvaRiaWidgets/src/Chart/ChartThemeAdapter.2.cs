using Avalonia;
using Avalonia.Media;
using GalvaRia.Util;
using System.Runtime.CompilerServices;

namespace GalvaRia.Widgets.Chart;
