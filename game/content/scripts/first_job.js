// first_job.js: the first contract, step by step. Open it in the editor and press Run.
const s = ql.status();
ql.print('day', s.day, s.phase, 'heat', s.heat);
for (const c of ql.contracts()) ql.print(c.number, c.state, c.type, c.fileName, '@', c.address);
await ql.connect('entry.lattice', 'proving');        // known hosts, by address fragment
const info = await ql.scan();
ql.print('accounts:', info.accounts.map(a => a.name).join(', '));
await ql.crack('guest', 'brute');
await ql.login('guest');                              // uses the cracked credential
await ql.copy('welcome.txt');
await ql.disconnect();
