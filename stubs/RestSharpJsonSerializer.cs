// Stand-in: RestSharp.Serializers.JsonSerializer, the name older RestSharp 106 releases gave
// the JSON serializer. RestSharp 106.15 keeps it as RestSharp.Serialization.Json.JsonSerializer;
// this class hands every call on to it.
namespace RestSharp.Serializers
{
    public class JsonSerializer : RestSharp.Serialization.Json.JsonSerializer
    {
    }
}
