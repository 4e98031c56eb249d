# The output folder and the payload zip can be set on the command line, so that a test can build
# a Setup.exe on a zip of its own.
OUT = build
PAYLOAD = $(OUT)/app.zip

# Setup.exe does not reference the WScript.Shell stand-in: CreateObject finds it beside Setup.exe.
$(OUT)/Setup.exe: src/Program.cs $(PAYLOAD) $(OUT)/WScriptShell.dll
	mcs -target:winexe -out:$@ -r:System.Windows.Forms -r:System.Drawing -r:Microsoft.VisualBasic \
		-r:System.IO.Compression -r:System.IO.Compression.FileSystem \
		-resource:$(PAYLOAD),app.zip src/Program.cs

# The payload holds the stand-in app as its one file, at the root of the zip.
$(OUT)/app.zip: $(OUT)/jalvofen_desktop.exe
	rm -f $@ && cd $(OUT) && zip -q app.zip jalvofen_desktop.exe

$(OUT)/jalvofen_desktop.exe: stubs/JalvofenDesktop.cs
	mkdir -p $(OUT)
	mcs -target:winexe -out:$@ -r:System.Windows.Forms $<

$(OUT)/WScriptShell.dll: stubs/WScriptShell.cs
	mkdir -p $(OUT)
	mcs -target:library -out:$@ $<

test: $(OUT)/Setup.exe
	xvfb-run -a bash tests/run.sh

.PHONY: test
