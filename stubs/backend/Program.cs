// Stand-in for the cloud backend; see BackendHost.cs.
// dotnet run --project stubs/backend --urls http://127.0.0.1:7285
Backend.BackendHost.Build(args).Run();
