// Stand-in for the maker's online provisioning service, which sells and checks activation codes
// and can't be had here. It answers the gateway's activation call and always refuses.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/gateway/activate", () => new
{
    ok = false,
    message = "This Activation Code was not accepted."
});

app.Run("http://127.0.0.1:45893");
