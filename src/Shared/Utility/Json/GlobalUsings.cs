// Lets files that import Shared.Utility write Json.Serializer.
global using Json = Shared.Utility.Json;
