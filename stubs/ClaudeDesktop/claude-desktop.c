/* Stand-in for the Claude Desktop app's window. Built as an executable named claude, so it runs as a
 * process named claude, as Claude.exe does. It keeps its one window's state in $HOME/.claude-desktop
 * ("pid shown left top right bottom title"), from which stubs/win32 answers as one visible, titled,
 * top-level window of this process, with the handle 0x7E000000 | pid. It draws nothing.
 *   claude L,T,R,B [TITLE]          opens the window at those bounds and runs until it is closed
 *   claude move L,T,R,B | hide | show | close */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <limits.h>

static char state[PATH_MAX];
static int pid, shown, b[4];
static char title[256];

static int load(void)
{
  FILE *f = fopen(state, "r");
  int n;
  if (!f) return 0;
  n = fscanf(f, "%d %d %d %d %d %d %255[^\n]", &pid, &shown, &b[0], &b[1], &b[2], &b[3], title);
  fclose(f);
  return n == 7;
}

static int save(void)
{
  char tmp[PATH_MAX + 8];
  FILE *f;
  snprintf(tmp, sizeof tmp, "%s.tmp", state);
  if (!(f = fopen(tmp, "w"))) return 1;
  fprintf(f, "%d %d %d %d %d %d %s\n", pid, shown, b[0], b[1], b[2], b[3], title);
  fclose(f);
  return rename(tmp, state) != 0;
}

static int bounds(const char *s) { return s && sscanf(s, "%d,%d,%d,%d", &b[0], &b[1], &b[2], &b[3]) == 4; }

int main(int argc, char **argv)
{
  const char *home = getenv("HOME");
  snprintf(state, sizeof state, "%s/.claude-desktop", home ? home : ".");
  if (argc < 2) { fprintf(stderr, "usage: claude-desktop L,T,R,B [TITLE] | move L,T,R,B | hide | show | close\n"); return 2; }
  if (!strcmp(argv[1], "close")) { unlink(state); return 0; }
  if (!strcmp(argv[1], "move") || !strcmp(argv[1], "hide") || !strcmp(argv[1], "show")) {
    if (!load()) { fprintf(stderr, "no Claude window is open\n"); return 1; }
    if (argv[1][0] == 'm' && !bounds(argc > 2 ? argv[2] : NULL)) { fprintf(stderr, "bounds are L,T,R,B\n"); return 2; }
    if (argv[1][0] != 'm') shown = argv[1][0] == 's';
    return save();
  }
  if (!bounds(argv[1])) { fprintf(stderr, "bounds are L,T,R,B\n"); return 2; }
  pid = (int)getpid(); shown = 1;
  snprintf(title, sizeof title, "%s", argc > 2 ? argv[2] : "Claude");
  if (save()) return 1;
  printf("hwnd 0x%X\n", 0x7E000000 | pid);
  fflush(stdout);
  /* Runs while the window is its own; `close` takes it away. */
  while (load() && pid == (int)getpid()) usleep(200000);
  return 0;
}
