/*
 * Lists the text formats that decide how a raw field value is parsed into a sort key.
 */
namespace GalvaRia.Widgets.Component;

enum CodeFieldFormat
{
    CodeDouble,
    CodeString,
    CodeDataTimeyyyyMMdd,   //20230320(一般日期只显示数字)
    CodeDataTimeyyyyMMddmm, //2023-03-20 00:00:00(redis带分秒的日期)
    CodeEnum
}
