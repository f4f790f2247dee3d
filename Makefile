STUB = stubs/libdt32stub.so
PRELOAD = LD_PRELOAD=$(CURDIR)/$(STUB)
PORT = /tmp/ttyDT32

build: $(STUB)
	dotnet build src/DT32_Configurator.csproj

$(STUB): stubs/dt32stub.c
	gcc -shared -fPIC -O2 -o $@ $< -ldl

test: $(STUB)
	$(PRELOAD) dotnet test tests

run: build
	python3 stubs/dt32_device.py $(PORT) --addr 1 --temps 23.5,-5.2,19 & \
	$(PRELOAD) mono src/bin/Debug/net48/DT32_Configurator.exe; kill $$!

.PHONY: build test run
