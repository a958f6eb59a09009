using MongoDB.Bson;


namespace Lanrenor
{
    // 문자열로 다루는 ObjectId
    public static class ObjectIdText
    {
        // 새 id(24자 hex)
        public static string create()
        {
            return ObjectId.GenerateNewId().ToString();
        }

        // 24자 hex ObjectId 형식인지
        public static bool isValid(string? text)
        {
            return !string.IsNullOrEmpty(text) && text.Length == 24 && ObjectId.TryParse(text, out _);
        }
    }
}
