/*
 * Stores objects in the ASP.NET Core session as JSON text via Newtonsoft.Json and reads them back;
 * a missing key gives default(T), which is null for reference types.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace BraleZo.Siteweb.Classe.Divers
{	

    public static class SessionExtensions
    {
        public static void SetObjectAsJson(this ISession session, string key, object value)
        {
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static T? GetObjectFromJson<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }

}
