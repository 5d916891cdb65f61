 using System.Text.Json.Serialization;
