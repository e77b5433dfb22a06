/*
 * Defines the JavaScript text for the frozen `ql` object that scripts call. An immediately invoked
 * function builds it: command methods format a terminal line and hand it to __run, whose result
 * they chain with then and catch. Read methods pass a query name to __query and parse the JSON
 * text it returns.
 */
namespace Ralnoza.Scripting;

/// <summary>
/// The `ql` object every script is written against. Plain JavaScript over four host
/// functions: __run, __query, __print and __sleep.
/// </summary>
internal static class Prelude
{
    /// <summary>
    /// Some methods chain steps. route always sends 'route clear' first; with no hosts it stops
    /// there and resolves true, so route() empties the route. scan runs 'scan' and then returns the
    /// info query. connect with no hosts sends a bare 'connect'. Optional arguments are dropped
    /// when falsy, so crack('root') sends 'crack root' and crack('root', 'fast') sends 'crack root
    /// fast'. print turns non-strings into JSON and joins the parts with single spaces.
    /// </summary>
    public const string Source = """
        const ql = (() => {
          const run = (line) => __run(String(line));
          const query = (name) => JSON.parse(__query(name));
          const text = (x) => typeof x === 'string' ? x : JSON.stringify(x);
          return Object.freeze({
            run,
            print: (...parts) => __print(parts.map(text).join(' ')),
            sleep: (seconds) => __sleep(Number(seconds)),
            hosts: () => query('hosts'),
            route: (...hosts) => run('route clear').then(() => hosts.length ? run('route add ' + hosts.join(' ')) : true),
            connect: (...hosts) => run(hosts.length ? 'connect ' + hosts.join(' ') : 'connect'),
            disconnect: () => run('dc'),
            scan: () => run('scan').then(() => query('info')),
            info: () => query('info'),
            crack: (account, mode) => run('crack ' + account + (mode ? ' ' + mode : '')),
            login: (account, password) => run('login ' + account + (password ? ' ' + password : '')),
            bypass: (layer) => run('bypass ' + layer),
            // Asking for the tracker when it is already on is not a failure.
            track: () => run('track').catch((e) => { if (e.message !== 'error.tool.already_running') throw e; return true; }),
            trace: () => query('trace'),
            files: () => query('files'),
            rigFiles: () => query('rigfiles'),
            copy: (file) => run('cp ' + file),
            remove: (file) => run('rm ' + file),
            upload: (file) => run('put ' + file),
            decrypt: (file) => run('decrypt ' + file),
            logs: () => query('logs'),
            scrub: (id) => run('scrub ' + id),
            records: () => query('records'),
            setRecord: (number, value) => run('setrec ' + number + ' ' + value),
            contracts: () => query('contracts'),
            accept: (number) => run('accept ' + number),
            deliver: (number) => run('deliver ' + number),
            status: () => query('status'),
          });
        })();
        """;
}
