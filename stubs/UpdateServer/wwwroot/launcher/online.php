{ "players": 3 }
