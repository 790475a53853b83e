// Stand-in for the product's cloud API server (sign-in, licence, credits, billing, version check,
// translation, speech, meetings, patch jobs), which can't be had here. It serves the routes that
// ThaiTranslatorApiClient calls, on 127.0.0.1, with plain answers computed from what it is sent.
//   dotnet run --project stubs/backend -- --port 5080 --account demo@example.com:secret [--credits 500]
//   [--accounts accounts.json]   (a JSON array of {"email","password"})
ThaiGameTranslator.Stubs.Backend.StubBackend.Build(args).Run();
