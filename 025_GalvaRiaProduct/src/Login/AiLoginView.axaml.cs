using Avalonia.Controls;

namespace GalvaRia.Product.Login;

public sealed partial class AiLoginView : UserControl
{
}
