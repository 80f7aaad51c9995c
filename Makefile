OUT = out

build:
	dotnet build src/S1Agent.csproj -c Release -o $(OUT)
	dotnet build stubs/Xplorer/Xplorer.csproj -c Release -o $(OUT)
	gcc -shared -fPIC -o $(OUT)/libuser32.so stubs/user32.c

test: build
	dotnet test tests -c Release

run: build
	test -f $(OUT)/S1Agent.cfg || printf 'SITE=alpha\nUPDATEURL=http://127.0.0.1:8080/agent.txt\n' > $(OUT)/S1Agent.cfg
	cd $(OUT) && mono-service --no-daemon -l:S1Agent.lock S1Agent.exe

.PHONY: build test run
