@echo Stand-in for the FenneLin game client (DirectX), started with: %* & pause
