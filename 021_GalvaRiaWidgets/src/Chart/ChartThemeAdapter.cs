using Avalonia;
using Avalonia.Media;
using GalvaRia.UI.Themes;
using GalvaRia.Util;
using FuturesCharting.Enums;
using FuturesCharting.Models;
using System.Runtime.CompilerServices;

namespace GalvaRia.Widgets.Chart;
