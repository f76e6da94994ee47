/*
 * Stand-in for MTScaleAPI.dll, the scale maker's native API, which commands scales on the network
 * and cannot be had here. It commands no scale: it keeps the tasks it is given in memory for the
 * life of the process and answers each call with a result computed from them, in the MTTaskResult
 * form that DataParams.GetResultFromXmlDoc reads. Built to libMTScaleAPI.so by the README's
 * commands; Mono loads it for DLLExecute's DllImport("MTScaleAPI.dll"). C int stands where
 * DLLExecute says bool, which marshals as 4 bytes.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* A growing text. */
typedef struct Buffer
{
    char *data;
    size_t length;
    size_t capacity;
} Buffer;

/* One XML element: its name, its own text, its first child and its next sibling. */
typedef struct Element
{
    char *name;
    Buffer text;
    struct Element *child;
    struct Element *next;
} Element;

/* One recorded task: the request it was given and the device groups found in it. */
typedef struct Task
{
    char *id;
    int canceled;
    Element *document;
    Element *groups[2];
    struct Task *next;
} Task;

static Task *tasks = NULL;

static void AppendLength(Buffer *buffer, const char *text, size_t length)
{
    if (buffer->length + length + 1 > buffer->capacity)
    {
        buffer->capacity = (buffer->length + length + 1) * 2;
        buffer->data = realloc(buffer->data, buffer->capacity);
    }
    memcpy(buffer->data + buffer->length, text, length);
    buffer->length += length;
    buffer->data[buffer->length] = '\0';
}

static void Append(Buffer *buffer, const char *text)
{
    AppendLength(buffer, text, strlen(text));
}

/* Appends text with the characters XML reserves written as entities. */
static void AppendEscaped(Buffer *buffer, const char *text)
{
    for (; *text; text++)
    {
        switch (*text)
        {
            case '<': Append(buffer, "&lt;"); break;
            case '>': Append(buffer, "&gt;"); break;
            case '&': Append(buffer, "&amp;"); break;
            default: AppendLength(buffer, text, 1); break;
        }
    }
}

/* Appends the text from start to end with the five named entities read back as characters. */
static void AppendDecoded(Buffer *buffer, const char *start, const char *end)
{
    static const char *entities[] = { "&lt;", "&gt;", "&amp;", "&quot;", "&apos;" };
    static const char characters[] = "<>&\"'";
    while (start < end)
    {
        int found = -1;
        int i;
        for (i = 0; i < 5 && *start == '&'; i++)
        {
            if (strncmp(start, entities[i], strlen(entities[i])) == 0)
            {
                found = i;
                break;
            }
        }
        if (found >= 0)
        {
            AppendLength(buffer, &characters[found], 1);
            start += strlen(entities[found]);
        }
        else
        {
            AppendLength(buffer, start, 1);
            start++;
        }
    }
}

/* Skips a comment, declaration or processing instruction that starts at p. */
static const char *SkipMarkup(const char *p)
{
    const char *end = strncmp(p, "<!--", 4) == 0 ? strstr(p, "-->") : strchr(p, '>');
    if (end == NULL)
    {
        return p + strlen(p);
    }
    return end + (*end == '-' ? 3 : 1);
}

/* Reads the element whose start tag begins at *cursor, and moves the cursor past its end tag. */
static Element *ParseElement(const char **cursor)
{
    const char *p = *cursor + 1;
    size_t nameLength = strcspn(p, " \t\r\n/>");
    Element *element = calloc(1, sizeof(Element));
    Element **last = &element->child;
    element->name = strndup(p, nameLength);
    Append(&element->text, "");
    p += nameLength;
    /* Attributes are passed over, quoted values included. */
    while (*p && *p != '>')
    {
        if (*p == '"' || *p == '\'')
        {
            const char *close = strchr(p + 1, *p);
            p = close ? close + 1 : p + strlen(p);
        }
        else
        {
            p++;
        }
    }
    if (*p == '\0' || p[-1] == '/')
    {
        *cursor = *p ? p + 1 : p;
        return element;
    }
    p++;
    while (*p)
    {
        const char *tag = strchr(p, '<');
        if (tag == NULL)
        {
            tag = p + strlen(p);
        }
        AppendDecoded(&element->text, p, tag);
        p = tag;
        if (*p == '\0')
        {
            break;
        }
        if (p[1] == '/')
        {
            const char *close = strchr(p, '>');
            p = close ? close + 1 : p + strlen(p);
            break;
        }
        if (strncmp(p, "<![CDATA[", 9) == 0)
        {
            const char *close = strstr(p + 9, "]]>");
            if (close == NULL)
            {
                close = p + strlen(p);
            }
            AppendLength(&element->text, p + 9, close - p - 9);
            p = *close ? close + 3 : close;
        }
        else if (p[1] == '!' || p[1] == '?')
        {
            p = SkipMarkup(p);
        }
        else
        {
            *last = ParseElement(&p);
            last = &(*last)->next;
        }
    }
    *cursor = p;
    return element;
}

/* Reads the root element of an XML text; NULL when there is none. */
static Element *ParseDocument(const char *input)
{
    const char *p = input;
    while (p != NULL && (p = strchr(p, '<')) != NULL)
    {
        if (p[1] == '!' || p[1] == '?')
        {
            p = SkipMarkup(p);
        }
        else
        {
            return ParseElement(&p);
        }
    }
    return NULL;
}

static void FreeElement(Element *element)
{
    while (element != NULL)
    {
        Element *next = element->next;
        FreeElement(element->child);
        free(element->name);
        free(element->text.data);
        free(element);
        element = next;
    }
}

/* The path with the program's "\" separators read as "/". */
static char *UnixPath(const char *path)
{
    char *result = strdup(path);
    char *p;
    for (p = result; *p; p++)
    {
        if (*p == '\\')
        {
            *p = '/';
        }
    }
    return result;
}

/* Reads and parses an XML file; NULL when it can't be read. */
static Element *LoadDocument(const char *path)
{
    Buffer content = { NULL, 0, 0 };
    char block[4096];
    size_t length;
    Element *document;
    char *fileName = UnixPath(path);
    FILE *file = fopen(fileName, "rb");
    free(fileName);
    if (file == NULL)
    {
        return NULL;
    }
    Append(&content, "");
    while ((length = fread(block, 1, sizeof(block), file)) > 0)
    {
        AppendLength(&content, block, length);
    }
    fclose(file);
    document = ParseDocument(content.data);
    free(content.data);
    return document;
}

/* The first child of the element with the given name. */
static Element *Child(Element *element, const char *name)
{
    Element *child;
    for (child = element ? element->child : NULL; child != NULL; child = child->next)
    {
        if (strcmp(child->name, name) == 0)
        {
            return child;
        }
    }
    return NULL;
}

static const char *ChildText(Element *element, const char *name)
{
    Element *child = Child(element, name);
    return child ? child->text.data : "";
}

static Task *FindTask(const char *id)
{
    Task *task;
    for (task = tasks; task != NULL; task = task->next)
    {
        if (strcmp(task->id, id) == 0)
        {
            return task;
        }
    }
    return NULL;
}

/* Records a task under its ID, in place of an earlier one with the same ID. */
static Task *RecordTask(const char *id, Element *document, Element *firstGroup, Element *secondGroup)
{
    Task *task = FindTask(id);
    if (task == NULL)
    {
        task = calloc(1, sizeof(Task));
        task->id = strdup(id);
        task->next = tasks;
        tasks = task;
    }
    FreeElement(task->document);
    task->canceled = 0;
    task->document = document;
    task->groups[0] = firstGroup;
    task->groups[1] = secondGroup;
    return task;
}

/* The result of a task: one ScaleResult per device with a DeviceID, one CommandResult per command. */
static char *RenderResult(const char *taskID, int returnCode, const char *status, Task *task)
{
    Buffer result = { NULL, 0, 0 };
    char number[16];
    int i;
    Append(&result, "<MTTaskResult><TaskID>");
    AppendEscaped(&result, taskID);
    snprintf(number, sizeof(number), "%d", returnCode);
    Append(&result, "</TaskID><ReturnCode>");
    Append(&result, number);
    Append(&result, "</ReturnCode><TaskStatus>");
    Append(&result, status);
    Append(&result, "</TaskStatus>");
    if (task != NULL)
    {
        Append(&result, "<ScaleResults>");
        for (i = 0; i < 2; i++)
        {
            Element *device;
            for (device = task->groups[i] ? task->groups[i]->child : NULL; device != NULL; device = device->next)
            {
                Element *command;
                if (Child(device, "DeviceID") == NULL)
                {
                    continue;
                }
                Append(&result, "<ScaleResult><DeviceID>");
                AppendEscaped(&result, ChildText(device, "DeviceID"));
                Append(&result, "</DeviceID><CommandResults>");
                for (command = Child(device, "Commands") ? Child(device, "Commands")->child : NULL; command != NULL; command = command->next)
                {
                    if (strcmp(command->name, "Command") != 0)
                    {
                        continue;
                    }
                    Append(&result, "<CommandResult><CommandText>");
                    AppendEscaped(&result, ChildText(command, "CommandText"));
                    Append(&result, "</CommandText><Control>");
                    AppendEscaped(&result, ChildText(command, "Control"));
                    Append(&result, "</Control><Succeeded>1</Succeeded><Failed>0</Failed><ErrorMessage>");
                    Append(&result, task->canceled ? "Canceled" : "");
                    Append(&result, "</ErrorMessage></CommandResult>");
                }
                Append(&result, "</CommandResults></ScaleResult>");
            }
        }
        Append(&result, "</ScaleResults>");
    }
    Append(&result, "</MTTaskResult>");
    return result.data;
}

/* Runs a task given as MTTask XML: its devices stand under Routes and Scales. */
char *ExecuteTaskInString(const char *szTaskID, const char *szInput, int bSynch)
{
    Element *document = ParseDocument(szInput);
    Task *task = RecordTask(szTaskID, document, Child(document, "Routes"), Child(document, "Scales"));
    return RenderResult(szTaskID, 0, bSynch ? "Complete" : "Running", task);
}

/* Runs a task given as files: Task.xml names the device list, each device names its commands file. */
int ExecuteTaskInFile(const char *szTaskID, const char *szInput, const char *szOutput, int bSynch)
{
    Buffer fileName = { NULL, 0, 0 };
    char *taskPath = UnixPath(szInput);
    /* The device list and the commands files stand in Task.xml's folder. */
    size_t folderLength = strrchr(taskPath, '/') ? (size_t)(strrchr(taskPath, '/') - taskPath + 1) : 0;
    Element *taskDocument = LoadDocument(taskPath);
    Element *devices = NULL;
    Element *device;
    char *result;
    FILE *output;
    if (taskDocument != NULL)
    {
        AppendLength(&fileName, taskPath, folderLength);
        Append(&fileName, ChildText(taskDocument, "DataFile"));
        FreeElement(taskDocument);
        devices = LoadDocument(fileName.data);
    }
    for (device = devices ? devices->child : NULL; device != NULL; device = device->next)
    {
        Element **last = &device->child;
        fileName.length = folderLength;
        Append(&fileName, ChildText(device, "DataFile"));
        while (*last != NULL)
        {
            last = &(*last)->next;
        }
        *last = LoadDocument(fileName.data);
    }
    free(fileName.data);
    free(taskPath);
    if (devices == NULL)
    {
        return 0;
    }
    result = RenderResult(szTaskID, 0, bSynch ? "Complete" : "Running", RecordTask(szTaskID, devices, devices, NULL));
    taskPath = UnixPath(szOutput);
    output = fopen(taskPath, "w");
    free(taskPath);
    if (output == NULL)
    {
        free(result);
        return 0;
    }
    fputs(result, output);
    fclose(output);
    free(result);
    return 1;
}

/* Answers the task named under TaskIDs: Complete, or Error once canceled; unknown tasks get -1. */
char *QueryTask(const char *szInput)
{
    Element *document = ParseDocument(szInput);
    Task *task = FindTask(ChildText(Child(document, "TaskIDs"), "TaskID"));
    char *result = task != NULL
        ? RenderResult(task->id, 0, task->canceled ? "Error" : "Complete", task)
        : RenderResult(ChildText(Child(document, "TaskIDs"), "TaskID"), -1, "Error", NULL);
    FreeElement(document);
    return result;
}

/* Answers a status request with its own TaskID. */
char *QueryStatus(const char *szInput)
{
    Element *document = ParseDocument(szInput);
    char *result = RenderResult(ChildText(document, "TaskID"), 0, "Complete", NULL);
    FreeElement(document);
    return result;
}

/* Takes a parameter change, answered with its own TaskID. */
char *SetParamsInString(const char *szInput)
{
    return QueryStatus(szInput);
}

void Free(char *p)
{
    free(p);
}

/* Cancels a recorded task: 1 when it was found, else 0. */
int CancelTask(const char *szInput)
{
    Task *task = FindTask(szInput);
    if (task == NULL)
    {
        return 0;
    }
    task->canceled = 1;
    return 1;
}

/* Forgets every task. */
int CloseProcess(void)
{
    while (tasks != NULL)
    {
        Task *next = tasks->next;
        FreeElement(tasks->document);
        free(tasks->id);
        free(tasks);
        tasks = next;
    }
    return 1;
}
