using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.Util;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;
