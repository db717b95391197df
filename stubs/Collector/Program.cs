// Stand-in for the metrics service: prints each JSON batch posted to it and answers 202.
var app = WebApplication.Create(args);
app.MapPost("/", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    Console.WriteLine(await reader.ReadToEndAsync());
    return Results.Accepted();
});
app.Run();
