// Stand-in of the loyalty service for local runs and tests: starts the server built by LoyaltyServer.
LoyaltyServer.Create(args).Run();
