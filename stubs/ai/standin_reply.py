"""Stand-in for an AI model's answer, shared by the stand-ins in this folder (claude, codex,
ollama). Not a model: it reads the sidekick prompt the game sends (the situation report and the
question), picks the host it names and proposes shell lines that fit, in the line convention the
prompt asks for."""
import re


def reply(prompt):
    lines = prompt.splitlines()
    ask = re.search(r'starts with "([^"]+)"', prompt)
    prefix = ask.group(1) if ask else "$ "
    questions = [l[len("QUESTION: "):] for l in lines if l.startswith("QUESTION: ")]
    question = questions[-1].strip() if questions else prompt.strip().splitlines()[-1]

    contracts = []  # (number, accepted, done, objective, address)
    for l in lines:
        m = re.match(r"\s+(\d+)\. (ACCEPTED|offered)([^:]*): (.*)", l)
        if m:
            address = re.findall(r"\[([^\]]+)\]", m.group(4))
            contracts.append((m.group(1), m.group(2) == "ACCEPTED", "objective met" in m.group(3),
                              "needs standing" in m.group(3), m.group(4), address[-1] if address else None))
    known = [m.group(1) for m in (re.match(r"  (\S+) — .+ — \w+", l) for l in lines) if m]
    connection = next((l for l in lines if l.startswith("CONNECTION: ")), "CONNECTION: none")

    if connection != "CONNECTION: none":
        where = re.search(r"\[([^\]]+)\]", connection).group(1)
        accounts = [re.match(r"\s+(\S+)(.*)", l) for l in lines if re.match(r"    \S+ .*— password", l)]
        job = next((c for c in contracts if c[1] and c[5] == where), None)
        if "DEFENCES: unknown" in prompt:
            say, steps = f"You are on {where} and know nothing of it yet: scan it.", ["scan"]
        elif "not logged in" in connection and accounts:
            have = next((a for a in accounts if "password known" in a.group(2)), None)
            if have:
                say, steps = f"You hold the password of {have.group(1)} on {where}: log in.", ["login " + have.group(1)]
            else:
                say, steps = f"No password for {where} yet: crack {accounts[0].group(1)}.", ["crack " + accounts[0].group(1)]
        elif job and job[4].startswith("copy "):
            name = job[4].split()[1]
            say, steps = f"You are in on {where}: copy {name}.", ["cp " + name]
        else:
            say, steps = f"Nothing left to do on {where}: disconnect.", ["dc"]
    else:
        done = next((c for c in contracts if c[1] and c[2]), None)
        accepted = next((c for c in contracts if c[1] and c[5]), None)
        offered = next((c for c in contracts if not c[1] and not c[3]), None)
        if done:
            say, steps = f"Contract {done[0]} is done: deliver it.", ["deliver " + done[0]]
        elif accepted:
            say, steps = f"Contract {accepted[0]} points at {accepted[5]}: connect, then scan it.", ["connect " + accepted[5], "scan"]
        elif offered:
            say, steps = f"Contract {offered[0]} is open to you: take it.", ["accept " + offered[0]]
        elif known:
            say, steps = f"The first host you know is {known[0]}: connect to it.", ["connect " + known[0]]
        else:
            say, steps = "You know no host and hold no contract yet: check the board.", []
    # A command the player quotes in backticks is proposed as well, as a model might.
    steps += re.findall(r"`([^`\n]+)`", question)
    return f'You asked: "{question}". {say}\n' + "".join(prefix + s + "\n" for s in steps)
