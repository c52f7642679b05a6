@echo Stand-in for the FenneLin game client (OpenGL), started with: %* & pause
