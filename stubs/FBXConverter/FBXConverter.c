/*
 * Stand-in for the maker's native FBXConverter library and tool, which these machines lack.
 * Its ".fbx" is plain text: the marker line below, then the raw JSON frames, one a line.
 * Built twice by the test project: as FBXConverter.dll, a shared library with the four cdecl
 * exports that Services/FbxLib/FbxConverter.cs declares, and with FBX_CONVERTER_EXE as
 * FBXConverter.exe (-i in.fbx -o out.txt), which writes the frames of an .fbx into a .txt.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define FBX_MARKER "; FBX stand-in for Path Recorder"

typedef void (*LoggerCallback)(const char *msg);
typedef void (*StreamCallback)(const char *output);
typedef void (*GetTotalTimeCallback)(double totalTime);

static LoggerCallback logger = NULL;
static StreamCallback stream = NULL;
static volatile int stopImport = 0;

static void Log(const char *what, const char *path)
{
    char msg[1024];
    snprintf(msg, sizeof msg, "%s %s", what, path);
    if (logger != NULL)
    {
        logger(msg);
    }
    else
    {
        puts(msg);
    }
}

/* Reads every line of a file; returns the count, or -1 when it can't be opened. */
static int ReadLines(const char *path, char ***lines)
{
    FILE *in = fopen(path, "r");
    if (in == NULL)
    {
        return -1;
    }
    int count = 0, size = 64;
    char *line = NULL;
    size_t cap = 0;
    ssize_t len;
    *lines = malloc(size * sizeof(char *));
    while ((len = getline(&line, &cap, in)) != -1)
    {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
        {
            line[--len] = '\0';
        }
        if (count == size)
        {
            size *= 2;
            *lines = realloc(*lines, size * sizeof(char *));
        }
        (*lines)[count++] = strdup(line);
    }
    free(line);
    fclose(in);
    return count;
}

static void FreeLines(char **lines, int count)
{
    for (int i = 0; i < count; i++)
    {
        free(lines[i]);
    }
    free(lines);
}

/* The frame's "ts" in milliseconds. */
static double FrameTs(const char *frame)
{
    const char *ts = strstr(frame, "\"ts\":");
    return ts == NULL ? 0 : strtod(ts + 5, NULL);
}

/* Frames of an .fbx: the lines after the marker; -1 when the file is missing or no .fbx. */
static int ReadFbx(const char *path, char ***lines)
{
    int count = ReadLines(path, lines);
    if (count < 1 || strcmp((*lines)[0], FBX_MARKER) != 0)
    {
        if (count >= 0)
        {
            FreeLines(*lines, count);
        }
        Log("Not an FBX file:", path);
        return -1;
    }
    return count;
}

void RegisterCallback(LoggerCallback loggerCallback, StreamCallback streamCallback)
{
    logger = loggerCallback;
    stream = streamCallback;
}

/* Reports the frames' span in seconds, then hands on each frame at its time until the last. */
void FBXImport(GetTotalTimeCallback getTotalTime, const char *path)
{
    char **lines;
    stopImport = 0;
    int count = ReadFbx(path, &lines);
    if (count < 0)
    {
        return;
    }
    Log("Import", path);
    double first = count > 1 ? FrameTs(lines[1]) : 0;
    getTotalTime(count > 1 ? (FrameTs(lines[count - 1]) - first) / 1000.0 : 0);
    for (int i = 1; i < count && !stopImport; i++)
    {
        if (i > 1)
        {
            double waitMs = FrameTs(lines[i]) - FrameTs(lines[i - 1]);
            if (waitMs > 0)
            {
                struct timespec wait = { (time_t)(waitMs / 1000), (long)((long long)(waitMs * 1000000) % 1000000000) };
                nanosleep(&wait, NULL);
            }
        }
        if (stream != NULL && !stopImport)
        {
            stream(lines[i]);
        }
    }
    Log(stopImport ? "Import stopped" : "Import finished", path);
    FreeLines(lines, count);
}

void FBXStopImport(void)
{
    stopImport = 1;
}

/* Writes the frames of a raw .txt recording into an .fbx. */
void FBXExport(const char *inPath, const char *outPath)
{
    char **lines;
    int count = ReadLines(inPath, &lines);
    FILE *out = count < 0 ? NULL : fopen(outPath, "w");
    if (out == NULL)
    {
        Log("Export failed:", inPath);
        if (count >= 0)
        {
            FreeLines(lines, count);
        }
        return;
    }
    fprintf(out, "%s\n", FBX_MARKER);
    for (int i = 0; i < count; i++)
    {
        fprintf(out, "%s\n", lines[i]);
    }
    fclose(out);
    FreeLines(lines, count);
    Log("Exported to", outPath);
}

#ifdef FBX_CONVERTER_EXE
int main(int argc, char **argv)
{
    const char *in = NULL, *out = NULL;
    for (int i = 1; i + 1 < argc; i += 2)
    {
        if (strcmp(argv[i], "-i") == 0)
        {
            in = argv[i + 1];
        }
        else if (strcmp(argv[i], "-o") == 0)
        {
            out = argv[i + 1];
        }
    }
    char **lines;
    int count = in == NULL || out == NULL ? -1 : ReadFbx(in, &lines);
    FILE *txt = count < 0 ? NULL : fopen(out, "w");
    if (txt == NULL)
    {
        fprintf(stderr, "usage: FBXConverter -i in.fbx -o out.txt\n");
        return 1;
    }
    for (int i = 1; i < count; i++)
    {
        fprintf(txt, "%s\n", lines[i]);
    }
    fclose(txt);
    FreeLines(lines, count);
    Log("Converted to", out);
    return 0;
}
#endif
