using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GalvaRia.Logging;

namespace GalvaRia.Product.LoginBox;

/// <summary>从本地文件生成图片控件；文件缺失或无法解码时返回空图片，不抛异常。</summary>
internal static class ImageHelper
{
    public static Image GetImageByFilePath(string filePath)
    {
        var image = new Image();
        try
        {
            // A missing file leaves Source unset. Only the exception's type name is logged, not
            // its message.
            if (File.Exists(filePath))
                image.Source = new Bitmap(filePath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[ImageHelper] 图片加载失败: " + ex.GetType().Name);
        }
        return image;
    }
}
