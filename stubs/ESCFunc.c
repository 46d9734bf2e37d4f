/* Stand-in for the ESC device and its native driver ESCFunc, which are not on these machines.
 * It simulates the safety ring from the text file named by ESCFUNC_SIM: the first number is
 * the driver version, each further number one node's data word. No file: no nodes, version 0.
 * Written from the DllImports in src/EscFuncProxy.cs alone. */
#include <stdio.h>
#include <stdlib.h>

static unsigned int version, nodes, *words;

void EscDeInit(void)
{
	free(words);
	words = NULL;
	version = nodes = 0;
}

void EscInit(unsigned int *n)
{
	const char *path = getenv("ESCFUNC_SIM");
	FILE *f = path ? fopen(path, "r") : NULL;
	unsigned int word;

	(void)n;
	EscDeInit();
	if (f == NULL)
		return;
	if (fscanf(f, "%u", &version) == 1)
		while (fscanf(f, "%u", &word) == 1)
		{
			unsigned int *more = realloc(words, (nodes + 1) * sizeof *words);
			if (more == NULL)
				break;
			words = more;
			words[nodes++] = word;
		}
	fclose(f);
}

void EscGetNodes(unsigned int *n) { *n = nodes; }

void EscVersion(unsigned int *v) { *v = version; }

void EscReadEx(unsigned int *table, int *n)
{
	int i;

	for (i = 0; i < *n && (unsigned int)i < nodes; i++)
		table[i] = words[i];
	*n = i;
}

void EscReset(unsigned int *data)
{
	fprintf(stderr, "ESCFunc: reset %u\n", *data);
}
