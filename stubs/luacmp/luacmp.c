/*
 * Stand-in for the original tool's Lua compiler (lib/luacmp.dll), which cannot be had here. It
 * exports the one call that Sdk.Resources.CompiledLuaResource binds, with the same C signature,
 * and compiles for real with Debian's Lua 5.3: the source is loaded as a text chunk named by its
 * own text (as luaL_loadstring names it) and dumped to bytecode. The bytes come back in a malloc
 * buffer, which Marshal.FreeCoTaskMem frees on Linux. On failure it returns 0 and points errors at
 * the compiler's message. Lua 5.3 here has 8-byte integers and numbers; other sizes are refused.
 * Built by stubs/build.sh.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <lua.h>
#include <lauxlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { unsigned char *bytes; size_t size, capacity; } Chunk;

/* The message errors points at; the caller copies it out and frees nothing. */
static _Thread_local char message[1024];

static int fail(char **errors, const char *text)
{
    snprintf(message, sizeof message, "%s", text);
    *errors = message;
    return 0;
}

static int append(lua_State *L, const void *p, size_t n, void *ud)
{
    (void)L;
    Chunk *c = ud;
    if (c->size + n > c->capacity)
    {
        size_t capacity = c->capacity ? c->capacity : 256;
        while (capacity < c->size + n)
            capacity *= 2;
        unsigned char *grown = realloc(c->bytes, capacity);
        if (grown == NULL)
            return 1;
        c->bytes = grown;
        c->capacity = capacity;
    }
    memcpy(c->bytes + c->size, p, n);
    c->size += n;
    return 0;
}

EXPORT int Compile(const char *code, void **data, int *bytecount, char **errors, int integerBytes, int numberBytes)
{
    *data = NULL;
    *bytecount = 0;
    *errors = NULL;
    if (integerBytes != (int)sizeof(lua_Integer) || numberBytes != (int)sizeof(lua_Number))
    {
        snprintf(message, sizeof message, "Lua 5.3 here compiles %d-byte integers and %d-byte numbers, not %d and %d",
            (int)sizeof(lua_Integer), (int)sizeof(lua_Number), integerBytes, numberBytes);
        *errors = message;
        return 0;
    }

    lua_State *L = luaL_newstate();
    if (L == NULL)
        return fail(errors, "not enough memory");
    Chunk chunk = { 0 };
    int ok = 1;
    if (luaL_loadbufferx(L, code, strlen(code), code, "t") != LUA_OK)
        ok = fail(errors, lua_tostring(L, -1));
    else if (lua_dump(L, append, &chunk, 0) != 0)
        ok = fail(errors, "not enough memory");
    lua_close(L);

    if (!ok)
    {
        free(chunk.bytes);
        return 0;
    }
    *data = chunk.bytes;
    *bytecount = (int)chunk.size;
    return 1;
}
