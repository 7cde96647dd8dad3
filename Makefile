MCS = mcs -sdk:4.8 -target:winexe -r:System.Windows.Forms.dll -r:System.Drawing.dll
EXES = build/PickFolder.exe build/xy_trayhost.exe build/ServiceStub.exe

all: $(EXES)

build/PickFolder.exe: src/PickFolder.cs
build/xy_trayhost.exe: src/TrayHost.cs
build/ServiceStub.exe: stubs/ServiceStub.cs

$(EXES):
	@mkdir -p build
	$(MCS) -out:$@ $<

test: all
	xvfb-run -a -s "-screen 0 1280x800x24" bash tests/run.sh

tray: all
	mono build/ServiceStub.exe 8899 &
	ProgramFiles=$(CURDIR)/stubs PATH=$(CURDIR)/stubs:$$PATH MONO_IOMAP=all mono build/xy_trayhost.exe --port 8899 --exe build/ServiceStub.exe

.PHONY: all test tray
