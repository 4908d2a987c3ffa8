/*
 * Stand-in for the Windows program loader: a native start for a managed program, so that the
 * process image lies in the program's own folder, where Velopack looks for its install. Named
 * NAME, it runs NAME.exe beside it, with NAME.exe.config, on an embedded Mono runtime with the
 * same arguments, and exits with its exit code.
 * It also stands in for the launcher's session-wide named mutex, which Mono keeps within one
 * process: while it runs it holds a lock on its folder, so a second start from the same folder
 * exits 0 at once, as the launcher's own check does on Windows, and other folders run side by side.
 */
#include <fcntl.h>
#include <limits.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/file.h>
#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char *argv[])
{
    char image[PATH_MAX + 8], config[PATH_MAX + 16], folder[PATH_MAX + 8];
    ssize_t length = readlink("/proc/self/exe", image, PATH_MAX);
    if (length <= 0) return 1;
    strcpy(image + length, ".exe");
    snprintf(config, sizeof config, "%s.config", image);
    strcpy(folder, image);
    dirname(folder);
    int lock = open(folder, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (lock < 0) return 1;
    if (flock(lock, LOCK_EX | LOCK_NB) != 0) return 0;

    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(image);
    mono_domain_set_config(domain, folder, config);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, image);
    if (assembly == NULL)
    {
        fprintf(stderr, "Cannot open %s\n", image);
        return 1;
    }
    argv[0] = image;
    int code = mono_jit_exec(domain, assembly, argc, argv);
    mono_jit_cleanup(domain);
    return code;
}
