// Stand-in for the launcher's central API; see BackendApp.
await ZalsaZa.Backend.BackendApp.Build(args).RunAsync();
