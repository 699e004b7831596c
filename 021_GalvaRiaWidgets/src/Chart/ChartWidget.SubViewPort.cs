using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.Widgets.Chart.GeometryHandler;
using GalvaRia.UI.Themes;
using GalvaRia.Util;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;
