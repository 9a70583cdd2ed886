BIN = stubs/bin
CFLAGS = -O2 -Wall -fPIC

all: $(BIN)/libkernel32.so $(BIN)/libAsBatInfo.so $(BIN)/PowerWiz.exe
	dotnet build 001_PowerWizInstallAPconsole
	dotnet build 002_PowerWizInstallAPconsole
	dotnet build stubs/msiexec

$(BIN)/libkernel32.so: stubs/kernel32.c
	$(CC) $(CFLAGS) -I/usr/include/iniparser -shared -o $@ $< -liniparser

$(BIN)/libAsBatInfo.so: stubs/AsBatInfo.c
	$(CC) $(CFLAGS) -shared -o $@ $<

$(BIN)/PowerWiz.exe: stubs/PowerWiz.c
	$(CC) $(CFLAGS) -o $@ $<

test: all
	dotnet test tests

.PHONY: all test
