/*
 * Builds a script that, only in the top frame on the ready URL's origin, defines each top-level
 * property of globals as a non-writable, non-configurable window property whose object values are
 * frozen recursively. When requested, it also defines a frozen security config the same way.
 */
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class SuperCodeWindowGlobals
{
    internal static string Create(System.Uri readyUrl, object globals,
        bool includeSettingsSecurity)
    {
        string security = includeSettingsSecurity
            ? "Object.defineProperty(window,'lumiInitialRuntimeSecurityConfig'," +
              "{value:Object.freeze({enablePhoneConfig:true}),writable:false,configurable:false});"
            : string.Empty;
        string origin = JsonSerializer.Serialize(readyUrl.GetLeftPart(
            System.UriPartial.Authority));
        // Serialized twice: the inner call produces the JSON text and the outer call turns it into
        // a JavaScript string literal for JSON.parse; for example {"a":1} becomes "{\"a\":1}".
        string values = JsonSerializer.Serialize(
            JsonSerializer.Serialize(globals));
        return "(()=>{'use strict';if(window.top!==window||" +
            $"location.origin!=={origin})return;" +
            $"const v=JSON.parse({values});" +
            "const freeze=o=>{if(o&&typeof o==='object'){Object.values(o).forEach(freeze);" +
            "Object.freeze(o);}return o;};" +
            "for(const [k,x] of Object.entries(v))Object.defineProperty(window,k," +
            "{value:freeze(x),writable:false,configurable:false});" + security + "})();";
    }
}
